using System;
using Newtonsoft.Json.Linq;

namespace eu.nets.AgnesHost
{
	public class MerchantInformation
	{
		public String Name { get; private set; }
		public String Logo { get; private set; }
		public String Chain { get; private set; }
		public String ParentCompany { get; private set; }
		public String Gln { get; private set; }
		public JObject Issuers { get; private set; }

		public MerchantInformation()
		{
			this.Issuers = null;
		}
		//parse a json string with merchantInformation,
		//if returned anything for merchant Information is ok
		//if this fails to be parsed, MerchantInformation object will contain no merchantInfo 
		public bool Parse(String json)
		{
			bool ret_val = false;
			JObject obj = JObject.Parse(json);
			foreach (var item in obj)
			{
				if (item.Key.Equals("name"))
				{
					this.Name = item.Value.ToString();
				}
				else if (item.Key.Equals("logo"))
				{
					this.Logo = item.Value.ToString();
				}
				else if (item.Key.Equals("chain"))
				{
					this.Chain = item.Value.ToString();
				}
				else if (item.Key.Equals("parentCompany"))
				{
					this.ParentCompany = item.Value.ToString();
				}
				else if (item.Key.Equals("gln"))
				{
					this.Gln = item.Value.ToString();
				}
				else if (item.Key.Equals("issuers"))
				{
					// issuers must itself be a JSON object; an array or a scalar makes
					// JObject.Parse throw.
					this.Issuers = JObject.Parse(item.Value.ToString());
				}
			}
			//if name, logo, chain, parentCompany and gln have been parsed ...
			if ((!String.IsNullOrEmpty(this.Name)) &&
				(!String.IsNullOrEmpty(this.Logo)) &&
				(!String.IsNullOrEmpty(this.Chain)) &&
				(!String.IsNullOrEmpty(this.ParentCompany)) &&
				(!String.IsNullOrEmpty(this.Gln)) &&
				(this.Issuers != null))
			{
				ret_val = true;
			}
			return ret_val;
		}
	}
}
