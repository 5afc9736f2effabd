/*
 * Turns the citizen request held in table 1, row 0 of a Smev2Data dataset into the parts of an FMS
 * service call: a service code, a service version and a list of named task parameters. Each part
 * is chosen by a nested static class whose Resolve method switches on the lower-cased object code,
 * with "fmscheckadr" and "fmsgetadr" as the known codes. Unrecognised field values do not stop the
 * build: they add a message to the Smev2Data error collections and yield null. The parameter list
 * keeps a fixed order, with the address parameters appended after the person and document ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Allabex.SMU.DomainModels.Models;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.FMS.WSFMS.sxMessageTypes;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.SMU.DomainObjects.Data;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class FmsAdapter
        {
            /// <summary>
            /// Appends one name/value pair to the list, throwing ArgumentNullException when the
            /// list is null or the name is null or empty; a null value, such as an unrecognised
            /// document type code, is added as is.
            /// </summary>
            private static void AddParameter(List<taskParameter> list, string name, string value)
            {
                if (list == null) throw new ArgumentNullException("list");
                if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
                if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("value");
                taskParameter param = new taskParameter { Name = name, Value = value };
                list.Add(param);
            }

            /// <summary>
            /// Maps the numeric document kind to a two-character code, so 2 becomes "02"; any other
            /// number records a protocol error and returns null so the caller can keep building the
            /// request.
            /// </summary>
            private static string GetDocTypeCode(Smev2Data smev2Data, int docType)
            {
                switch (docType)
                {
                    case 1:
                        return "01";
                    case 2:
                        return "02";
                    case 3:
                        return "03";
                    default:
                        smev2Data.Protocol.Errors.Add("Не удалось распознать значение поля \"Вид документа удостоверения личности\".");
                        return null;
                }
            }

            /// <summary>
            /// Reads the organisation and the user's three name parts from table 1, row 0 of the
            /// dataset.
            /// </summary>
            private static user GetUser(System.Data.DataSet data)
            {
                user user = new user
                {
                    Organization = DataSetUtils.GetCellValue(data, 1, 0, "Organization").ToString(),
                    Person = new person
                    {
                        FirstName = DataSetUtils.GetCellValue(data, 1, 0, "UserFirstName").ToString(),
                        SecondName = DataSetUtils.GetCellValue(data, 1, 0, "UserSecondName").ToString(),
                        LastName = DataSetUtils.GetCellValue(data, 1, 0, "UserLastName").ToString()
                    }
                };
                return user;
            }

            /// <summary>
            /// Picks the FMS request code from the object code together with the "AdrType" field of
            /// the request.
            /// </summary>
            private static class GetFmsServiceCode
            {
                public static string Resolve(string objCode, Smev2Data smev2Data)
                {
                    // The comparison is case-insensitive through ToLower, so "FmsGetAdr" matches;
                    // a null object code throws before the switch is reached.
                    switch (objCode.ToLower())
                    {
                        case "fmscheckadr":
                            return FmsCheckAdr(smev2Data);
                        case "fmsgetadr":
                            return FmsGetAdr(smev2Data);
                        default:
                            // An unknown object code is a hard failure here, unlike a bad field
                            // value, which is only recorded as an error.
                            throw new Exception("Неопределён метод для " + objCode + ".");
                    }
                }

                private static string FmsCheckAdr(Smev2Data smev2Data)
                {
                    // AdrType 1 gives "R003" and 2 gives "R004"; any other value falls out of the
                    // switch to the error branch below.
                    var type = DataSetUtils.GetCellValue(smev2Data.Data, 1, 0, "AdrType").To<int>();
                    switch (type)
                    {
                        case 1:
                            return "R003";
                        case 2:
                            return "R004";
                    }
                    // The message is added to smev2Data.Errors and null is returned, leaving the
                    // caller to decide how to treat the missing code.
                    smev2Data.Errors.Add("Не удалось распознать значение поля \"Тип запроса\".");
                    return null;
                }

                /// <summary>
                /// Same AdrType lookup as for fmscheckadr, but it yields "R001" for 1 and "R002"
                /// for 2.
                /// </summary>
                private static string FmsGetAdr(Smev2Data smev2Data)
                {
                    var type = DataSetUtils.GetCellValue(smev2Data.Data, 1, 0, "AdrType").To<int>();
                    switch (type)
                    {
                        case 1:
                            return "R001";
                        case 2:
                            return "R002";
                    }
                    smev2Data.Errors.Add("Не удалось распознать значение поля \"Тип запроса\".");
                    return null;
                }
            }

            /// <summary>
            /// Gives the service version for each known object code; both currently resolve to
            /// "001", and unknown codes throw as in GetFmsServiceCode.
            /// </summary>
            private static class GetFmsServiceVersion
            {
                public static string Resolve(string objCode)
                {
                    switch (objCode.ToLower())
                    {
                        case "fmscheckadr":
                            return FmsCheckAdr();
                        case "fmsgetadr":
                            return FmsGetAdr();
                        default:
                            throw new Exception("Неопределён метод для " + objCode + ".");
                    }
                }

                private static string FmsCheckAdr()
                {
                    return "001";
                }

                private static string FmsGetAdr()
                {
                    return "001";
                }
            }

            private static class GetFmsParameters
            {
                public static List<taskParameter> Resolve(string objCode, Smev2Data smev2Data)
                {
                    // Only "fmscheckadr" adds address parameters; every other object code,
                    // including unknown ones, gets the base person and document set without
                    // throwing.
                    switch (objCode.ToLower())
                    {
                        case "fmscheckadr":
                            return FmsCheckAdr(smev2Data);
                        default:
                            return Base(smev2Data);
                    }
                }

                /// <summary>
                /// Reads table 1, row 0 and adds parameters in a fixed order: names, birthday,
                /// optional SNILS, then document type, series, number, issue date and region code.
                /// </summary>
                private static List<taskParameter> Base(Smev2Data smev2Data)
                {
                    var data = smev2Data.Data;
                    var parameters = new List<taskParameter>();
                    AddParameter(parameters, "CITIZEN_FIRSTNAME", DataSetUtils.GetCellValue(data, 1, 0, "FirstName").ToString());
                    var secondName = DataSetUtils.GetCellValue(data, 1, 0, "SecondName");
                    // The second name and SNILS are the only optional fields in this set; they are
                    // skipped when the cell is null, DBNull or empty.
                    if (!secondName.IsNullOrDBNullOrEmpty()) AddParameter(parameters, "CITIZEN_GIVENNAME", secondName.ToString());
                    AddParameter(parameters, "CITIZEN_LASTNAME", DataSetUtils.GetCellValue(data, 1, 0, "LastName").ToString());
                    // Dates are sent as day.month.year with the invariant culture, so 5 March 1980
                    // becomes "05.03.1980" whatever the server locale is.
                    var birthDay = DataSetUtils.GetCellValue(data, 1, 0, "BirthDay").To<DateTime>().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    AddParameter(parameters, "CITIZEN_BIRTHDAY", birthDay);
                    var snils = DataSetUtils.GetCellValue(data, 1, 0, "Snils");
                    // Hyphens and spaces are stripped, so "123-456-789 01" is sent as
                    // "12345678901".
                    if (!snils.IsNullOrDBNullOrEmpty()) AddParameter(parameters, "CITIZEN_SNILS", snils.ToString()?.Replace("-", "").Replace(" ", ""));
                    var docType = DataSetUtils.GetCellValue(data, 1, 0, "DocType").To<int>();
                    // An unrecognised DocType adds a protocol error, and DOC_TYPE is still added
                    // with a null value.
                    var docTypeCode = GetDocTypeCode(smev2Data, docType);
                    AddParameter(parameters, "DOC_TYPE", docTypeCode);
                    // The series is normalised the same way as SNILS, so "45 06" becomes "4506".
                    var docSerie = DataSetUtils.GetCellValue(data, 1, 0, "DocSerie").ToString()?.Replace("-", "").Replace(" ", "");
                    AddParameter(parameters, "DOC_SERIE", docSerie);
                    AddParameter(parameters, "DOC_NUMBER", DataSetUtils.GetCellValue(data, 1, 0, "DocNumber").ToString());
                    var issueDate = DataSetUtils.GetCellValue(data, 1, 0, "DocIssueDate").To<DateTime>().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    AddParameter(parameters, "DOC_ISSUEDATE", issueDate);
                    // The region code is the two characters at index 1 and 2 of the organisation
                    // value, so "012345" gives "12"; a value shorter than three characters makes
                    // Substring throw ArgumentOutOfRangeException.
                    AddParameter(parameters, "REGION_CODE", DataSetUtils.GetCellValue(data, 1, 0, "Organization").ToString()?.Substring(1, 2));

                    return parameters;
                }

                /// <summary>
                /// Builds the base parameters first, then appends the parsed address. LPLACE_REGION
                /// is always added. The finer address parts are added only when they are non-empty;
                /// the settlement goes into LPLACE_CITY only when there is no city.
                /// </summary>
                private static List<taskParameter> FmsCheckAdr(Smev2Data smev2Data)
                {
                    // Building on Base keeps the person and document parameters first, and any
                    // errors Base records are already in place before the address is read.
                    var parameters = Base(smev2Data);
                    // The whole address comes from the single "Adr" cell and is split into region,
                    // district, city, settlement, street, house, building and flat by
                    // AddressResult.
                    var address = new AddressResult(DataSetUtils.GetCellValue(smev2Data.Data, 1, 0, "Adr").ToString());
                    AddParameter(parameters, "LPLACE_REGION", address.RegionOkato);
                    if (!string.IsNullOrEmpty(address.Rayon)) AddParameter(parameters, "LPLACE_DISTRICT", address.Rayon);
                    if (!string.IsNullOrEmpty(address.City)) AddParameter(parameters, "LPLACE_CITY", address.City);
                    else if (!string.IsNullOrEmpty(address.Npunkt)) AddParameter(parameters, "LPLACE_CITY", address.Npunkt);
                    if (!string.IsNullOrEmpty(address.Street)) AddParameter(parameters, "LPLACE_STREET", address.Street);
                    if (!string.IsNullOrEmpty(address.House)) AddParameter(parameters, "LPLACE_HOUSE", address.House);
                    if (!string.IsNullOrEmpty(address.Corp)) AddParameter(parameters, "LPLACE_BUILDING", address.Corp);
                    if (!string.IsNullOrEmpty(address.Flat)) AddParameter(parameters, "LPLACE_FLAT", address.Flat);
                    return parameters;
                }
            }
        }
    }
}
