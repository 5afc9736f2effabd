/*
 * Builds request models for a cadastral-registry data query from a Smev2Data holder and its
 * DataSet, in two schema generations. The 2.0 path fills a StdRequestGkn object's kind and its
 * Item from table 1, row 0, turning an address string into a location through AddressResult and
 * RosreestrAdapter.FillLocation. The 3.0 path, entered through Get3RequestGKN, assembles one
 * RequestGKN from small helpers. The declarant body and its agent come from table 2, row 0, the
 * municipal service comes from Rosreestr service settings, and title, delivery, applied document
 * and consent are fixed or generated values. Optional cells are copied only when present, so
 * absent data leaves properties unset rather than holding empty strings.
 */
using Allabex.Core.DomainModels.Abstract;
using Allabex.SMU.DomainModels.Models;
using Allabex.SMU.DomainObjects.Data;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Consent_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Delivery_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Document_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.MunicipalService_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Quantity_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AgentKind_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AllDocuments.AllDocuments_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AppliedFile_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.DeclarantKind_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Realty.Realty_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGKN.AllComlpexTypeRestrictions;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Addressee_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Apartment.Apartment_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.City_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.District_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.GovernanceCode_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.InhabitedLocalities_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.LocationLevel1_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.LocationLevel2_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.RegionsRF_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Streets_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Requests.RequestGKN_v3_0_2;
using Allabex.SMU.XML.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using StdRequestGkn = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGKN.STDRequestGKN;
using GknRealty = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGKN.Realty;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        /// <summary>
        /// Адаптер ГКН.
        /// </summary>
        public static partial class GknAdapter
        {

            #region 2.0

            /// <summary>
            /// Заполнить объект.
            /// </summary>
            private static void FillObject(
                Smev2Data smev2Data,
                StdRequestGkn.tObject obj,
                DataSet data)
            {
                // The as-cast gives null for any object that is not a lot, and only such non-lot
                // objects get their kind set below; a lot is left without the kind being assigned
                // here.
                var objectLot = obj as StdRequestGkn.tObjectLot;

                // Вид объекта недвижимости
                if (objectLot == null)
                {
                    // The kind comes from column ObjectType of table 1, row 0, the same row that
                    // supplies the cadastral number and address below, and is converted to dRealty
                    // with GetEnumValueByXmlEnumValue.
                    var objectType = DataSetUtils.GetCellValue(data, 1, 0, "ObjectType").ToString();
                    obj.ObjKind = objectType.GetEnumValueByXmlEnumValue<GknRealty.dRealty>();
                }

                // Кадастровый номер объекта
                var objectCadastralNum = DataSetUtils.GetCellValue(data, 1, 0, "ObjectCadastralNum");

                // Местоположение объекта
                var objectAdr = DataSetUtils.GetCellValue(data, 1, 0, "ObjectAdr");

                // Если указаны Кадастровый номер и Адрес
                if (!objectCadastralNum.IsNullOrDBNullOrEmpty() && !objectAdr.IsNullOrDBNullOrEmpty())
                {
                    // Item is a single slot, so the cases are exclusive: both values give a
                    // combined ObjectDesc, only one value gives a bare cadastral string or a
                    // location, and with neither value Item is not touched at all. Because the
                    // both-present case is handled here, at most one assignment in the else branch
                    // can run.
                    var item = new StdRequestGkn.ObjectDesc
                    {
                        CadastralNumber = objectCadastralNum.ToString(),
                        Location = GetLocation(smev2Data, objectAdr.ToString())
                    };

                    obj.Item = item;
                }
                else
                {
                    // Если указан Кадастровый номер
                    if (!objectCadastralNum.IsNullOrDBNullOrEmpty()) obj.Item = objectCadastralNum.ToString();

                    // Если указан Адрес
                    if (!objectAdr.IsNullOrDBNullOrEmpty()) obj.Item = GetLocation(smev2Data, objectAdr.ToString());
                }
            }

            /// <summary>
            /// Получить местоположение.
            /// </summary>
            private static pAddress_v1_new GetLocation(Smev2Data smev2Data, string adr)
            {
                // The raw address text is parsed once into AddressResult, and its parts feed the
                // location filled below.
                var addressResult = new AddressResult(adr);

                var location = new pAddress_v1_new();
                // FillLocation writes into the fresh pAddress_v1_new; the caller receives that
                // object and stores it in Item or inside ObjectDesc.
                RosreestrAdapter.FillLocation(smev2Data, location, addressResult);

                return location;
            }

            #endregion

            #region 3.0

            /// <summary>
            /// Entry point of the 3.0 path: each part of the request is built by its own helper in
            /// initializer order, so a helper that throws aborts the whole call and no partial
            /// request is returned. The guid passes unchanged into the title.
            /// </summary>
            public static RequestGKN Get3RequestGKN(Smev2Data smev2Data, string guid)
            {
                // VersionSoftware is a fixed literal written into every request, and
                // MunicipalService may end up null when no service settings are configured.
                var model = new RequestGKN
                {
                    VersionSoftware = "21.1.0.20",
                    Title = Get3Title(guid),
                    Declarant = Get3Declarant(smev2Data),
                    RequiredData = Get3RequiredData.Resolve(smev2Data.ObjCode, smev2Data.Data),
                    Delivery = Get3Delivery(),
                    AppliedDocuments = Get3AppliedDocuments(),
                    MunicipalService = Get3MunicipalService(smev2Data),
                    Concept = Get3Concept()
                };

                return model;
            }

            /// <summary>
            /// The title always names the same governance recipient; only GUID varies between
            /// requests.
            /// </summary>
            private static Title Get3Title(string guid) =>
                new Title
                {
                    RecipientName = "Территориальный орган Росреестра",
                    RecipientType = dAddressee.GOVERNANCE,
                    GUID = guid
                };

            private static Declarant Get3Declarant(Smev2Data smev2Data)
            {
                // The settings model is resolved for this data source, and the declarant type is
                // read for this object code under the NASTR_DECLARANT_CERT_TYPE key.
                // GetAwaiter().GetResult() blocks the calling thread until the async read
                // finishes, and an exception from it surfaces directly rather than wrapped in
                // AggregateException.
                var settings = SimpleModelProvider.ResolveModel<SmuSettingsModel>(smev2Data.DataSource);
                var declarantCertType =
                    settings.GetValueAsync(smev2Data.DataSource, smev2Data.ObjCode, "NASTR_DECLARANT_CERT_TYPE").GetAwaiter().GetResult();

                // The setting is compared with one exact Russian string: only that text selects
                // GOVERNANCE, and any other value, including null or a differently cased spelling,
                // falls to SOLE_EXECUTIVE_AGENCY. IncomingDate is the server's local time when the
                // model is built.
                var model = new Declarant
                {
                    DeclarantKind = declarantCertType == "Орган гос.власти субъектов РФ" ? dDeclarantKind.GOVERNANCE : dDeclarantKind.SOLE_EXECUTIVE_AGENCY,
                    IncomingDate = DateTime.Now,
                    Item = Get3Governance(smev2Data.Data)
                };
                
                return model;
            }

            private static tGovernance Get3Governance(DataSet data)
            {
                // Name and phone are taken from table 2, row 0 without presence checks,
                // GovernanceCode is always OTHER, and the agent acting for the body is built from
                // the same row.
                var model = new tGovernance
                {
                    Name = DataSetUtils.GetCellValue(data, 2, 0, "sbj_name").ToString(),
                    Telephone = DataSetUtils.GetCellValue(data, 2, 0, "sbj_phone").ToString(),
                    GovernanceCode = dGovernanceCode.OTHER,
                    Agent = Get3Agent(data)
                };

                // Email is optional: it is copied only when the cell reports a value, so a missing
                // email leaves the property unset instead of holding an empty string.
                var email = DataSetUtils.GetCellValue(data, 2, 0, "sbj_email");
                if (!email.IsNullOrDBNullOrEmpty()) model.Email = email.ToString();

                return model;
            }

            private static tAgent Get3Agent(DataSet data)
            {
                // Agent kind, full name and identity document are read from table 2, row 0 without
                // presence checks, whereas the attorney document comes back null when it is not
                // filled in.
                var agent = new tAgent
                {
                    AgentKind = DataSetUtils.GetCellValue(data, 2, 0, "ag_type").ToString().GetEnumValueByXmlEnumValue<dAgentKind>(),
                    FamilyName = DataSetUtils.GetCellValue(data, 2, 0, "ag_fm").ToString(),
                    FirstName = DataSetUtils.GetCellValue(data, 2, 0, "ag_im").ToString(),
                    Patronymic = DataSetUtils.GetCellValue(data, 2, 0, "ag_ot").ToString(),
                    Document = Get3AgentDocument(data),
                    AttorneyDocument = Get3AttorneyDocument(data)
                };

                // Email, phone and SNILS follow the same optional pattern, each checked on its
                // own, so any subset of them may be present.
                var email = DataSetUtils.GetCellValue(data, 2, 0, "ag_email");
                if (!email.IsNullOrDBNullOrEmpty()) agent.Email = email.ToString();

                var phone = DataSetUtils.GetCellValue(data, 2, 0, "ag_phone");
                if (!phone.IsNullOrDBNullOrEmpty()) agent.Telephone = phone.ToString();

                var snils = DataSetUtils.GetCellValue(data, 2, 0, "ag_snils");
                if (!snils.IsNullOrDBNullOrEmpty()) agent.SNILS = snils.ToString();

                return agent;
            }

            private static tAppliedDocument Get3AttorneyDocument(DataSet data)
            {
                // The attorney document exists only when both its kind and number are filled; with
                // either missing the method returns null and the agent gets no AttorneyDocument,
                // even if series, issuer or date cells hold values.
                var docKind = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_kind");
                var docNumber = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_n");

                if (!docKind.IsNullOrDBNullOrEmpty() && !docNumber.IsNullOrDBNullOrEmpty())
                {
                    // The quantity is fixed at one copy of one sheet; ItemElementName marks Item
                    // as a QuantityAttribute, so the choice value and the object put into Item
                    // have to be changed together.
                    var quantity = new tQuantityAttribute { Quantity = "1", QuantitySheet = "1" };

                    var quantityType = new tQuantity
                    {
                        ItemElementName = tQuantityItemChoiceType.QuantityAttribute,
                        Item = quantity
                    };

                    var document = new tAppliedDocument
                    {
                        CodeDocument = docKind.ToString().GetEnumValueByXmlEnumValue<dAllDocuments>(),
                        Series = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_s").ToString(),
                        Number = docNumber.ToString(),
                        IssueOrgan = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_issue").ToString(),
                        Quantity = quantityType
                    };

                    // The issue date is optional and converted with To<DateTime> only when
                    // present, so an empty cell never reaches the conversion.
                    var docIssueDate = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_issue_date");
                    if (!docIssueDate.IsNullOrDBNullOrEmpty()) document.Date = docIssueDate.To<DateTime>();

                    return document;
                }
                
                return null;
            }

            private static tIdentityPersonDocument Get3AgentDocument(DataSet data)
            {
                // Unlike the attorney document, the identity document is always built: kind,
                // series, number and issuer are read without checks and only the issue date is
                // optional.
                var identityPersonDocument = new tIdentityPersonDocument
                {
                    CodeDocument = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_kind").ToString().GetEnumValueByXmlEnumValue<dAllDocuments>(),
                    Series = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_s").ToString(),
                    Number = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_n").ToString(),
                    IssueOrgan = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_issue").ToString()
                };

                var agDocIssueDate = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_issue_date");
                if (!agDocIssueDate.IsNullOrDBNullOrEmpty()) identityPersonDocument.Date = agDocIssueDate.To<DateTime>();

                return identityPersonDocument;
            }

            private static tDelivery Get3Delivery()
            {
                // Delivery selects the FilesToMunicipalServiceMFC choice with a true flag and does
                // not depend on the request data.
                var model = new tDelivery
                {
                    ItemElementName = tDeliveryItemChoiceType.FilesToMunicipalServiceMFC,
                    Item = true
                };

                return model;
            }

            private static List<tAppliedDocument> Get3AppliedDocuments()
            {
                // The request always lists exactly one applied document describing itself as an
                // XML file, with a fixed name, number 0001, an empty series and the current local
                // time as its date.
                var appliedFile = new tAppliedFile
                {
                    Kind = dApplied_file.XML_file,
                    Name = "Name2"
                };

                var quantity = new tQuantityAttribute { Quantity = "1", QuantitySheet = "1" };

                var quantityType = new tQuantity
                {
                    ItemElementName = tQuantityItemChoiceType.QuantityAttribute,
                    Item = quantity
                };

                var appliedDocument = new tAppliedDocument
                {
                    CodeDocument = dAllDocuments.RequestOfPerson,
                    Name = "Запрос о предоставлении сведений, внесенных в Единый государственный реестр",
                    Series = "",
                    Number = "0001",
                    Date = DateTime.Now,
                    AppliedFile = appliedFile,
                    Quantity = quantityType
                };

                var models = new List<tAppliedDocument>
                {
                    appliedDocument
                };

                return models;
            }

            private static tMunicipalService Get3MunicipalService(Smev2Data smev2Data)
            {
                // Service code, name and normative act come from the Rosreestr service settings
                // resolved for this request.
                var serviceNastr = RosreestrAdapter.GetRosreestrServiceNastr(smev2Data);

                // When all three settings are blank the method returns null and this model is
                // dropped, so the request carries no MunicipalService.
                var model = new tMunicipalService();

                // Если нет ни одного значения
                if (string.IsNullOrWhiteSpace(serviceNastr.ServiceCode) && string.IsNullOrWhiteSpace(serviceNastr.ServiceName) && string.IsNullOrWhiteSpace(serviceNastr.NormativeAct)) return null;

                // Сведения услуги Росреестра
                if (!string.IsNullOrWhiteSpace(serviceNastr.ServiceCode) && !string.IsNullOrWhiteSpace(serviceNastr.ServiceName))
                {
                    // Code and name are written only as a pair. Example: code set, name blank, act
                    // set gives a model with only ItemNormativeAct; code set with name and act
                    // both blank passes the null check above and returns a model with nothing set.
                    model.Service = new tMunicipalServiceService
                    {
                        CodeService = serviceNastr.ServiceCode,
                        NameService = serviceNastr.ServiceName
                    };
                }

                // Сведения нормативно-правового акта
                if (!string.IsNullOrWhiteSpace(serviceNastr.NormativeAct))
                {
                    model.ItemNormativeAct = serviceNastr.NormativeAct;
                }

                return model;
            }

            private static ConsentType Get3Concept()
            {
                // Consent is sent as a freshly constructed ConsentType with no properties
                // assigned.
                var model = new ConsentType();

                return model;
            }

            /// <summary>
            /// Получить вид объекта недвижимости.
            /// </summary>
            private static ObjectType Get3ObjectType(DataSet data)
            {
                // Same kind lookup as in the 2.0 path, from column ObjectType of table 1, row 0,
                // but into the 3.0 dRealty enum; Fill3Object then sets Item on this same model.
                var model = new ObjectType
                {
                    ObjKind = DataSetUtils.GetCellValue(data, 1, 0, "ObjectType").ToString().GetEnumValueByXmlEnumValue<dRealty>()
                };

                Fill3Object(model, data);

                return model;
            }

            /// <summary>
            /// Заполнить объект.
            /// </summary>
            private static void Fill3Object(tObject o, DataSet data)
            {
                // Кадастровый номер объекта
                var objectCadastralNum = DataSetUtils.GetCellValue(data, 1, 0, "ObjectCadastralNum");

                // Местоположение объекта
                var objectAdr = DataSetUtils.GetCellValue(data, 1, 0, "ObjectAdr");

                // Если указаны Кадастровый номер и Адрес
                if (!objectCadastralNum.IsNullOrDBNullOrEmpty() && !objectAdr.IsNullOrDBNullOrEmpty())
                {
                    // Mirrors the 2.0 FillObject: both cells give a tObjectObjectDesc with number
                    // and parsed location, one cell gives a bare cadastral string or a
                    // tAddressInpFull, and with neither Item stays untouched.
                    var objectDesc = new tObjectObjectDesc
                    {
                        CadastralNumber = objectCadastralNum.ToString(),
                        Location = Get3Location(objectAdr.ToString())
                    };

                    o.Item = objectDesc;
                }
                else
                {
                    // Если указан Кадастровый номер
                    if (!objectCadastralNum.IsNullOrDBNullOrEmpty()) o.Item = objectCadastralNum.ToString();

                    // Если указан Адрес
                    if (!objectAdr.IsNullOrDBNullOrEmpty()) o.Item = Get3Location(objectAdr.ToString());
                }
            }

            /// <summary>
            /// Получить местоположение.
            /// </summary>
            private static tAddressInpFull Get3Location(string adr)
            {
                // Unlike the 2.0 path, the 3.0 address is mapped here field by field from the
                // parsed AddressResult rather than through RosreestrAdapter.
                var addressResult = new AddressResult(adr);

                // Region is always set from the OKTMO region code and KLADR is always the empty
                // string; the optional parts below are added only when their text is non-empty, so
                // an address without a district or street simply omits those elements.
                var model = new tAddressInpFull
                {
                    Region = addressResult.RegionOktmo.GetEnumValueByXmlEnumValue<dRegionsRF>(),
                    KLADR = string.Empty
                };

                // Each named part takes its type from the matching type field of AddressResult,
                // converted by XmlEnum value, so name and type come from the same parse.
                if (!string.IsNullOrEmpty(addressResult.Rayon))
                {
                    model.District = new tDistrict
                    {
                        Name = addressResult.Rayon,
                        Type = addressResult.RayonType.GetEnumValueByXmlEnumValue<dDistrict>()
                    };
                }

                if (!string.IsNullOrEmpty(addressResult.City))
                {
                    model.City = new tCity
                    {
                        Name = addressResult.City,
                        Type = addressResult.CityType.GetEnumValueByXmlEnumValue<dCity>()
                    };
                }

                if (!string.IsNullOrEmpty(addressResult.Npunkt))
                {
                    model.Locality = new tLocality
                    {
                        Name = addressResult.Npunkt,
                        Type = addressResult.NpunktType.GetEnumValueByXmlEnumValue<dInhabitedLocalities>()
                    };
                }

                if (!string.IsNullOrEmpty(addressResult.Street))
                {
                    model.Street = new tStreet
                    {
                        Name = addressResult.Street,
                        Type = addressResult.StreetType.GetEnumValueByXmlEnumValue<dStreets>()
                    };
                }

                // House, corpus and flat carry fixed types that are not read from the address: the
                // house goes to Level1 as BUILDING, the corpus to Level2 as CONSTRUCTION and the
                // flat to Apartment as FLAT.
                if (!string.IsNullOrEmpty(addressResult.House))
                {
                    model.Level1 = new tLevel1
                    {
                        Value = addressResult.House,
                        Type = dLocationLevel1Type.BUILDING
                    };
                }

                if (!string.IsNullOrEmpty(addressResult.Corp))
                {
                    model.Level2 = new tLevel2
                    {
                        Value = addressResult.Corp,
                        Type = dLocationLevel2Type.CONSTRUCTION
                    };
                }

                if (!string.IsNullOrEmpty(addressResult.Flat))
                {
                    model.Apartment = new tApartment
                    {
                        Value = addressResult.Flat,
                        Type = dApartmentType.FLAT
                    };
                }

                return model;
            }

            /// <summary>
            /// Доступные общие необходимые сведения.
            /// </summary>
            private static partial class GetRequiredData
            {
                /// <summary>
                /// Разрешить по коду объекта.
                /// </summary>
                public static StdRequestGkn.RequiredData Resolve(string objCode, Smev2Data smev2Data)
                {
                    // Maps an object code to the builder of its required-data section. The code is
                    // lowercased first, so GknKPT and gknkpt select the same builder, and a null
                    // code throws NullReferenceException from ToLower.
                    switch (objCode.ToLower())
                    {
                        case "gknkpt":
                            return GknKpt(smev2Data);
                        case "gknkszuks":
                            return GknKsZuKs(smev2Data);
                        case "gknkv":
                            return GknKv(smev2Data);
                        // This code carries an msu prefix yet is served by GknZuKp, the same
                        // naming family as the other cases.
                        case "msugknzukp":
                            return GknZuKp(smev2Data);
                        default:
                            // Any unmatched code throws a plain Exception whose message contains
                            // the code, which propagates to the caller of Resolve.
                            throw new Exception("Неопределён метод для " + objCode + ".");
                    }
                }
            }

            #endregion
        }
    }
}
