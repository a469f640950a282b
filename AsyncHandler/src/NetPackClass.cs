using Newtonsoft.Json;


namespace AsyncHandler
{
	public class NetPackClass
	{
		public int Net_ID
		{
			get;
			set;
		}
		public string Net_Name
		{
			get;
			set;
		}
		public string Net_B64
		{
			get;
			set;
		}

		public string toJson()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
