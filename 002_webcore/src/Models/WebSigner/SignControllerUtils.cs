/*
 * Builds the SignerSettings object handed to the web signer. It turns X_-prefixed request
 * parameters into two dictionaries, one for saving signed documents and one for fetching their
 * data, fills crypto options from the user's data source, and looks up the SQL table for the
 * object code. Parameters are read through TryGetStringArgument, so missing keys behave as empty
 * strings. Each call gets a new GUID session id, and a missing object code or links raise an
 * exception only after the settings and the table lookup are done.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using App_Code;
using web_core.Models.Home;
using App_Code.WebSigner;
using Allabex.Core.Collections;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.Security;
using Allabex.Core.Serialization;
using web_core.Middleware;

namespace web_core.Models.WebSigner;

public static class SignControllerUtils
{
    public static async Task<object> GetOpenData(string objCode, string links,
        Dictionary<string, string> objectParameters,
        Dictionary<string, string> objectParametersForGetData,
        HttpContext context, UserSession user,
        SettingsAdapter settingsAdapter,
        ILogger? logger)
    {
    
        var objectParamsForSave = new SerializableStringDictionary();
        var objectParamsForGetData = new SerializableStringDictionary();
        
        if (objectParameters != null)
        {
            // The schema link goes into both dictionaries, and only when X_EDSSCHEMA parses as an
            // integer; a value such as abc is dropped without error.
            if (objectParameters.TryGetValue("X_EDSSCHEMA", out var edsSchema))
            {
                if (int.TryParse(edsSchema, out var nEdsSchema))
                {
                    objectParamsForGetData.Add("schemalink", nEdsSchema);
                    objectParamsForSave.Add("schemalink", nEdsSchema);
                }
            }
            // Save flags are added with value 1 only when the string passes IsTrueString;
            // otherwise the key is left out rather than set to 0.
            if (TryGetStringArgument(objectParameters, "X_COMMITDOC").IsTrueString())
            {
                objectParamsForSave.Add("commitdoc", 1);
            }
            
            if (TryGetStringArgument(objectParameters, "X_ACCEPTDOC").IsTrueString())
            {
                objectParamsForSave.Add("acceptdoc", 1);
            }

            if (TryGetStringArgument(objectParameters, "X_ENHANCE").IsTrueString())
            {
                objectParamsForSave.Add("enhance", 1);
            }
            
            if (TryGetStringArgument(objectParameters, "X_SIGN_ENHANCED").IsTrueString())
            {
                objectParamsForSave.Add("sign_enhanced", 1);
            }
        }
        if (objectParametersForGetData != null)
        {
            // Unlike the other flags, @imgWithDoc is added whenever the argument is non-empty, as
            // 1 or 0, so an explicit false still reaches the data request.
            string imgWithDoc = TryGetStringArgument(objectParametersForGetData, "X_IMGWITHDOC");

            if (!string.IsNullOrEmpty(imgWithDoc))
            {
                objectParamsForGetData.Add("@imgWithDoc", imgWithDoc.IsTrueString() ? 1 : 0);
            }
            
            string imgWithDocTypes = TryGetStringArgument(objectParametersForGetData, "X_IMGWITHDOCTYPES");

            if (!string.IsNullOrEmpty(imgWithDocTypes))
            {
                objectParamsForGetData.Add("@imgWithDocTypes", imgWithDocTypes);
            }
            
            // X_ENHANCE and X_SIGN_ENHANCED are read from each input dictionary separately, so a
            // flag can be set for saving but absent for data retrieval.
            if (TryGetStringArgument(objectParametersForGetData, "X_ADDDOCS").IsTrueString())
            {
                objectParamsForGetData.Add("adddocs", 1);
            }

            if (TryGetStringArgument(objectParametersForGetData, "X_ENHANCE").IsTrueString())
            {
                objectParamsForGetData.Add("enhance", 1);
            }
            
            if (TryGetStringArgument(objectParametersForGetData, "X_SIGN_ENHANCED").IsTrueString())
            {
                objectParamsForGetData.Add("sign_enhanced", 1);
            }
      
            string imgPattern = TryGetStringArgument(objectParametersForGetData, "X_IMGPATTERN");

            if (!string.IsNullOrEmpty(imgPattern))
            {
                objectParamsForGetData.Add("imgPattern", imgPattern);
            }
        }

        
        // Crypto settings come from the model resolved for the user's data source and supply the
        // certificate filter, key validity, issuer, timestamp URL and provider.
        var cryptoModel = SimpleModelProvider.ResolveModel<CryptoModel>(user.DataSource);

        var crSett = cryptoModel.GetCryptoSettings();
        var sessionId = Guid.NewGuid().ToString();

        var settings =
            new SignerSettings
                {
                    ObjCode = objCode,
                    Links = links,
                    FilterOid = crSett.FilterOID,
                    SecretKeyValidity = crSett.SecretKeyValidity,
                    NumDaysWarnBeforeCertEnd = crSett.NumDaysWarnBeforeCertEnd,
                    NastrKeyId = crSett.CertId,
                    IssuerFilter = crSett.Issuer,
                    TspUrl = crSett.TspUrl,
                    SessionId = sessionId,
                    ObjParamsForSave = objectParamsForSave,
                    ObjParamsForGetData = objectParamsForGetData
                };
        // The table name lookup runs before the ObjCode check, so a null or empty code is queried
        // first and only then rejected.
        settings.SqlTable = await UsersSettings.GetObjPropValueAsync(user, settingsAdapter, settings.ObjCode, "SQL_TABLE_NAME");

        if (string.IsNullOrEmpty(settings.ObjCode))
            throw new Exception("Не передан код подписываемых документов Objcode");
        if (string.IsNullOrEmpty(settings.Links))
            throw new Exception("Не переданы линки документов Links");
        settings.ParamToOcx = crSett.Provider;
        return settings;
    }


    /// <summary>
    /// Returns an empty string for a missing key or a null value, so callers can apply string
    /// checks without null handling.
    /// </summary>
    private static string TryGetStringArgument(Dictionary<string, string> dict, string key)
    {
        return dict.ContainsKey(key) && dict[key] != null ? dict[key] : string.Empty;
    }
}
