/*
 * Runs the server side of a step-by-step XML signing flow over a list of DataForSign items.
 * PrepareDataForShowAndHash decodes each item's data, applies its SignedInfo transforms and
 * returns the transformed data with certificate filters, naming PutHashToSignedInfo as the next
 * step. PutHashToSignedInfo builds SignedInfo text from each supplied hash and names
 * SaveSignaturesToDb next, which hands everything to DataCommon for storage. Items are changed in
 * place and passed back with objCode between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Collections;
using Allabex.Core.Collections.Crypto;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Meta.Contracts.Models;
using Allabex.Meta.Contracts.Models.WebSigner;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.WinCrypto.XML;
using Microsoft.Extensions.Logging;
using Allabex.Meta.DomainModels.WebSigner;
using App_Code.WebSigner;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;
using web_core.Models;

namespace web_core.Controllers
{
	public class SignXmlDocController : SignController<SignXmlDocController>
	{
		public SignXmlDocController(IServiceProvider serviceProvider, ILogger<SignController<SignXmlDocController>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage)
			: base(serviceProvider, logger, sessionStorage, userSessionStorage)
		{
			Name = "SignXmlDocController";
		}

		public async Task<object> PrepareDataForShowAndHash(List<DataForSign> data, string objCode, CancellationToken cancellationToken = default)
		{
			foreach (DataForSign r in data)
			{
				await using var transformedData = new MemoryStream();

				// Data arrives as Base64 of bytes in SigningDbTextEncoding; it is decoded to text
				// with that encoding and re-encoded as UTF-8, so the transforms always get UTF-8
				// input.
				await using var originalData = new MemoryStream(Encoding.UTF8.GetBytes(SigningDbTextEncoding.GetString(Convert.FromBase64String(r.Data))));
				SignedInfo.TransformData(r.SignedInfo, originalData, transformedData);
				// Data is overwritten with Base64 of the transformed bytes, so the item sent back
				// holds them in place of the original text.
				r.Data = Convert.ToBase64String(transformedData.ToArray());
			}
			var certFilters = await Models.WebSigner.DataCommon.GetCertFilters(UserSession, cancellationToken);

			var res = new Dictionary<string, object> {
				{ "data", data },
				{ "objCode", objCode },
				{ "certFilters", certFilters },
			};

			return TuneResult(res, "ShowDataForSignAndHash", nameof(PutHashToSignedInfo));
		}

		public object PutHashToSignedInfo(List<DataForSign> data, string objCode)
		{
			foreach (DataForSign r in data)
			{
				// The SignedInfo is built with the certificate's public key algorithm OID and the
				// supplied Base64 hash; its text, as UTF-8 Base64, replaces Data, and its database
				// type code is stored beside it.
				var s = new SignedInfo(r.SignedInfo, r.Certificate.PubkeyAlgOid, false)
				{
					HashValueB64 = r.Hash
				};

				r.Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.GetString()));
				r.SignedInfoType = Convert.ToString(s.TypeForDB);
			}

			var res = new Dictionary<string, object> {
				{ "data", data },
				{ "objCode", objCode},
			};

			return TuneResult(res, "SignSimple", nameof(SaveSignaturesToDb));
		}

		public async Task<object> SaveSignaturesToDb(List<DataForSign> data, string objCode, SerializableStringDictionary objParamsForSave)
		{
			return await Models.WebSigner.DataCommon.SaveSignaturesToDb(data, objCode, objParamsForSave,
				UserSession, Logger, SigningDbTextEncoding, GetAdapter<ImagesListAdapter>(), GetAdapter<SignAdapter>(), SessionStorage);
		}
	} // class
} // namespace
