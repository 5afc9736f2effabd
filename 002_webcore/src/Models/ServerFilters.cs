/*
 * Applies a user's report variant to a document list identifier. It stamps the report object with
 * the session's database, server and login, builds the variant XML, and in some layout modes trims
 * it. The XML is then either stored on the identifier or moved into an @cXmlFilter parameter. The
 * string overload deserializes JSON into a ReportObjectUser and delegates to the object overload.
 */
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Report;
using Allabex.Core.DomainObjects;
using Allabex.Meta.Enums;
using System;
using System.Collections.Generic;
using Allabex.Core.Collections;
using Newtonsoft.Json;
using static Allabex.Meta.DomainObjects.Report.ReportUtils;
using Allabex.Core.Extensions;
using SqlOperationTypes = Allabex.Core.Enums.SqlOperationType;
using System.Linq;

namespace web_core.Models {
    public class ServerFilters {
        public static void ApplyServerFilters(UserSession userSession, ref DocumentListIdentifier identifier, string rou = null) {
            // Nothing happens when either the JSON or the session is null.
            if (rou != null && userSession != null) {
                ReportObjectUser userObject = (ReportObjectUser)JsonConvert.DeserializeObject(rou, typeof(ReportObjectUser));
                ApplyServerFilters(userSession, ref identifier, userObject);
            }
        }
        public static  void ApplyServerFilters(UserSession userSession, ref DocumentListIdentifier identifier, ReportObjectUser rou) {
            // A null report object leaves the identifier unchanged, including UseSearchFilter.
            if (rou != null) {

                var connection = userSession.DataSource.Connection;
                rou.Info = new ReportObjectInfo() {
                    DBName = connection.DataBase,
                    ServerName = connection.Server,
                    LoginName = connection.UserName
                };

                var isFaVariant = "SYS_MAKET_FA_SEARCH".Equals(rou.Variant.ParentCode, StringComparison.OrdinalIgnoreCase);
                var variantXML = PrepareUserXML(rou, false);

                // For MaketMode 1 or 2, unless the parent code is SYS_MAKET_FA_SEARCH, the text
                // before the first "<nastrs>" (any case) is dropped. "<a/><nastrs>…" becomes
                // "<nastrs>…", and XML without that tag stays whole.
                if ((rou.Variant.MaketMode == 1 || rou.Variant.MaketMode == 2) && !isFaVariant) {
                    int startUserVariant = variantXML.IndexOf("<nastrs>", StringComparison.InvariantCultureIgnoreCase);
                    if (startUserVariant != -1) {
                        variantXML = variantXML.Substring(startUserVariant);
                    }
                }

                identifier.VariantXML = variantXML;

                if (identifier.ObjectParameters != null) {
                    // Keys are compared after trimming, so " @cXmlFilter " also matches.
                    bool xmlFilter = identifier.ObjectParameters.Dictionary.Keys.Any(k => k.Trim() == "@cXmlFilter");
                    if (xmlFilter) {
                        // A new dictionary is built instead of editing the one being enumerated.
                        // The matching key receives the variant XML and VariantXML is cleared, so
                        // the XML is passed only through the parameter.
                        SerializableDictionary<string> prm = new SerializableDictionary<string>();
                        foreach (var par in identifier.ObjectParameters.Dictionary.Keys) {
                            if (par.Trim() == "@cXmlFilter") {
                                prm.Add(par, variantXML);
                                identifier.VariantXML = null;
                            }
                            else {
                                prm.Add(par, identifier.ObjectParameters.Dictionary[par]);
                            }
                        }
                        identifier.ObjectParameters.Dictionary = prm;
                    }
                }
                // The search filter is switched off whenever a report object was given.
                identifier.UseSearchFilter = false;
            }
        }
    }
}
