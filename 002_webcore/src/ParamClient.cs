/*
 * Turns client parameters, sent as a JSON array of arrays, into name/value pairs and looks values
 * up by name without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace web_core
{
	public class ParamClient
	{
		public String Name;
		public String Value;
	}

	public class ParamsClient
	{
		public List<ParamClient> clParams;

		public ParamsClient(String jsonParams)
			:
			this(Newtonsoft.Json.JsonConvert.DeserializeObject(jsonParams, typeof(ArrayList[])) as ArrayList[])
		{
		}

		public ParamsClient(IEnumerable<ArrayList> arParams)
		{
			clParams = new List<ParamClient>();
			foreach (ArrayList arPar in arParams)
			{
				var par_name = arPar[0].ToString();
				// A pair with one element, or with a null second element, gets an empty value:
				// ["page"] gives Name "page", Value "".
				var par_value = ((arPar.Count == 1 || arPar[1] == null) ? "" : arPar[1].ToString());
				clParams.Add(new ParamClient() { Name = par_name.ToLower(), Value = par_value });
			}
		}

		public String this[String key]
		{
			get
			{
				if (Utils.IsStringEmpty(key))
					return string.Empty;
				// The key is lowercased to match the stored names; List.Find returns the first
				// match, so the earliest duplicate name wins.
				ParamClient par = clParams.Find(p => p.Name == key.ToLower());
				return (par == null ? string.Empty : par.Value);
			}
		}
	}
}
