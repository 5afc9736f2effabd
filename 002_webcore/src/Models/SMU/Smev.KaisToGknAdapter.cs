/*
 * Builds pieces of KAISToGKN XML requests from ADO.NET data rows. For schema version 3_0_8 it
 * builds location, cultural-heritage, flat-assignation, attached-document and address elements.
 * For version 5_0_4 it builds a root with declarant, agent and governance blocks and serializes it
 * to an XmlDocument. Row strings are mapped to schema enums with GetEnumValueByXmlEnumValue, and
 * optional fields are set only when their cell is not null, DBNull or empty. Callers pass one
 * shared errors list; when required data is missing, the version 3 builders add a message there
 * and return null. Addresses pass through three GetAddressInpFull3 overloads: a positive link id
 * is resolved through SmevAdapterExtension, otherwise the address text is parsed, and both routes
 * end in the AddressResult overload.
 */
using System.Linq;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Utils;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Extensions;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class KaisToGknAdapter
        {
            /// <summary>
            /// Returns null and adds a message naming the cadastral number when IsNewLink holds for
            /// the link but NewAdr is empty. Otherwise the object kind comes from ObjectType and
            /// the address from GetAddressInpFull3.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.Location GetLocation3(
                System.Data.DataRow objectRow, System.Collections.Generic.List<string> errors)
            {
                // An empty or DBNull LinkNewAdr becomes -1. GetAddressInpFull3 treats -1 like any
                // non-positive link and parses NewAdr instead. For example, LinkNewAdr DBNull with
                // NewAdr filled takes the string route.
                int linkNewAdr = objectRow["LinkNewAdr"].IsNullOrDBNullOrEmpty() ? -1 : objectRow["LinkNewAdr"].To<int>();
                string newAdr = objectRow["NewAdr"].ToString();
                if (linkNewAdr.IsNewLink() && newAdr.IsNullOrDBNullOrEmpty())
                {
                    var cadastrNum = objectRow["CadastrNum"].ToString();
                    errors.Add(string.Format("Не указан новый адрес у объекта с кадастровым номером {0}.", cadastrNum));
                    return null;
                }
                // ObjectType is matched against the XmlEnum values of dRealty;
                // GetCulturalHeritage3 maps the same column the same way.
                string objectType = objectRow["ObjectType"].ToString();
                Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.Location location =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.Location
                    {
                        ObjKind =
                            objectType.GetEnumValueByXmlEnumValue<
                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Realty.Realty_v1_0_1.dRealty>(),
                        Address = GetAddressInpFull3(linkNewAdr, newAdr)
                    };
                return location;
            }

            /// <summary>
            /// EgroknId picks which of four choice items the heritage block carries. Each case sets
            /// ItemElementName together with Item, so the element name and the item value always
            /// agree.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.CulturalHeritage
                GetCulturalHeritage3(System.Data.DataRow objectRow, System.Collections.Generic.List<string> errors)
            {
                // A row with no EgroknId value adds an entry to errors and returns null, so no
                // heritage block is produced for it.
                int? egroknId = objectRow["EgroknId"].To<int?>();
                if (!egroknId.HasValue)
                {
                    errors.Add(string.Empty);
                    return null;
                }
                var objectType = objectRow["ObjectType"].ToString();
                
                // Сведения об объекте культурного наследия, включенном в единый государственный реестр объектов культурного наследия 
                // (памятников истории и культуры) народов Российской Федерации
                Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.CulturalHeritage culturalHeritage =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.CulturalHeritage
                    {
                        ObjKind =
                            objectType.GetEnumValueByXmlEnumValue<
                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Realty.Realty_v1_0_1.dRealty>()
                    };
                
                // Cases 1 and 2 fill a structured item from the Okn columns. Cases 3 and 4 only
                // set Item to true, so ItemElementName alone tells them apart. Any other id, such
                // as 5, throws with the message "EgroknId: 5" instead of adding to errors.
                switch (egroknId.Value)
                {
                    // Объект культурного наследия, включенный в единый государственный реестр объектов культурного наследия 
                    // (памятников истории и культуры) народов Российской Федерации
                    case 1:
                        var oknRegNum = objectRow["OknRegNum"].ToString();
                        var oknType = objectRow["OknType"].ToString();
                        var objectName = objectRow["ObjectName"].ToString();
                        // Case 1 fills a tInclusionEGROKN under ERK from OknRegNum, OknType mapped
                        // to dCultural, and ObjectName; no date or address is read here.
                        culturalHeritage.ItemElementName =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.
                                CulturalHeritageItemChoiceType.ERK;
                        culturalHeritage.Item = new
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.CulturalHeritage_v2_0_1.
                                tInclusionEGROKN()
                            {
                                // регистрационный номер объекта культурного наследия
                                RegNum = oknRegNum,
                                // вид объекта культурного наследия
                                ObjCultural =
                                    oknType.GetEnumValueByXmlEnumValue<
                                        Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Cultural_v1_0_1.
                                            dCultural>(),
                                // наименование объекта культурного наследия
                                NameCultural = objectName
                            };
                        break;
                    // Объект, отнесенный к объекту культурного наследия и присвоении статуса «выявленный объект культурного наследия»
                    case 2:
                        // These locals were declared in case 1. C# scopes a switch section's
                        // variables to the whole switch block, so they are assigned again here
                        // rather than redeclared.
                        oknRegNum = objectRow["OknRegNum"].ToString();
                        oknType = objectRow["OknType"].ToString();
                        objectName = objectRow["ObjectName"].ToString();
                        // дата включения в реестр
                        var inputDate = objectRow["OknDate"].To<System.DateTime>();
                        // The address columns are read as in GetLocation3 but without the
                        // IsNewLink check. With no positive link and an empty NewAdr,
                        // GetAddressInpFull3 returns null, so Location stays null and nothing is
                        // added to errors.
                        int linkNewAdr = objectRow["LinkNewAdr"].IsNullOrDBNullOrEmpty() ? -1 : objectRow["LinkNewAdr"].To<int>();
                        string newAdr = objectRow["NewAdr"].ToString();
                        culturalHeritage.ItemElementName =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.
                                CulturalHeritageItemChoiceType.AssignmentEGROKN;
                        // Unlike case 1, this item also carries OknDate, converted by
                        // To<DateTime>, and a location built from the object's address columns.
                        culturalHeritage.Item = new Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.AssignmentEGROKN()
                        {
                            RegNum = oknRegNum,
                            ObjCultural =
                                oknType.GetEnumValueByXmlEnumValue<
                                    Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Cultural_v1_0_1.
                                        dCultural>(),
                            NameCultural = objectName,
                            InputDate = inputDate,
                            Location = GetAddressInpFull3(linkNewAdr, newAdr)
                        };
                        break;
                    // Объект культурного наследия, исключенный из единого государственного реестра объектов культурного наследия 
                    // (памятников истории и культуры) народов Российской Федерации
                    case 3:
                        culturalHeritage.ItemElementName =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.
                                CulturalHeritageItemChoiceType.ExclusionEGROKN;
                        culturalHeritage.Item = true;
                        break;
                    // Объект историко-культурной экспертизы и присвоении статуса «объект культурного наследия»
                    case 4:
                        culturalHeritage.ItemElementName =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8.
                                CulturalHeritageItemChoiceType.AssignmentAssessments;
                        culturalHeritage.Item = true;
                        break;

                    default:
                        throw new System.Exception(string.Format("EgroknId: {0}", egroknId.Value));
                }
                return culturalHeritage;
            }

            /// <summary>
            /// Maps FlatAssignationId to an assignation code and a matching Item. A missing id adds
            /// a message with the cadastral number to errors and returns null.
            /// </summary>
            private static
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AssignationFlat_v1_0_1.tAssignationFlat
                GetFlatAssignation3(System.Data.DataRow objectRow, System.Collections.Generic.List<string> errors)
            {
                int? flatAssignationId = objectRow["FlatAssignationId"].To<int?>();
                if (!flatAssignationId.HasValue)
                {
                    var cadastrNum = objectRow["CadastrNum"].ToString();
                    errors.Add(string.Format("У помещения с кадастровым номером {0} не указано назначение/вид помещения.",
                        cadastrNum));
                    return null;
                }
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AssignationFlat_v1_0_1.tAssignationFlat
                    assignationFlat =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AssignationFlat_v1_0_1.
                            tAssignationFlat
                        {
                            AssignationCode =
                                flatAssignationId.InList(
                                    (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.Misc,
                                    (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.NotUsed)
                                    ? Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AssFlat_v1_0_1.dAssFlat.
                                        Другое
                                    : flatAssignationId == (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.Nonliving
                                    ? Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AssFlat_v1_0_1.dAssFlat.
                                        Нежилое
                                    : Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AssFlat_v1_0_1.dAssFlat.
                                        Жилое
                        };
                // flatAssignationId cannot be null here, because of the early return above.
                // AssignationCode was already chosen: Misc and NotUsed give Другое, Nonliving gives
                // Нежилое, and every other id gives Жилое. Ids outside the four cases leave Item
                // unset.
                switch (flatAssignationId)
                {
                    // Жилое помещение
                    case (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.Housing:
                        assignationFlat.Item =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AssFlatType_v1_0_1.
                                dAssFlatType.Квартира;
                        break;
                    // Нежилое помещение
                    case (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.Nonliving:
                        assignationFlat.Item =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AssFlatType_v1_0_1.
                                dAssFlatType.Помещение;
                        break;
                    // Жилое помещение, отнесенное к вспомогательному использованию;
                    case (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.Misc:
                        // Misc and NotUsed share the code Другое, so the boolean Item is what
                        // separates them: false here, true for NotUsed.
                        assignationFlat.Item = false;
                        break;
                    // Не регистрируется
                    case (int) Allabex.SMU.DomainObjects.Cadastre.FlatAssignationType.NotUsed:
                        assignationFlat.Item = true;
                        break;
                }
                return assignationFlat;
            }

            /// <summary>
            /// Builds the attached-document info from the first row of the table at index 2 and its
            /// matching entry in imagesData. Any further rows in that table are ignored.
            /// </summary>
            private static
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.DocumentInfo.DocumentInfo_v3_1_1.tDocumentInfo
                GetDocument3(System.Data.DataSet data,
                    System.Collections.Generic.IEnumerable<Allabex.SMU.DomainObjects.Smev.ImageData> imagesData,
                    System.Collections.Generic.List<string> errors)
            {
                var attachmentRow = data.Tables[2].Rows.Cast<System.Data.DataRow>()
                    .FirstOrDefault();
                if (attachmentRow == null)
                {
                    errors.Add("Не найден прилагаемый документ.");
                    return null;
                }
                // The images cell is unboxed with a cast to int, so it must hold a boxed int;
                // DBNull or another type throws InvalidCastException instead of adding to errors.
                // The first ImageData whose Images equals that value supplies the file name.
                var imageData = imagesData.FirstOrDefault(j => j.Images == (int) attachmentRow["images"]);
                // Both lookups add the same text, so a message in errors does not say whether the
                // row or the image was missing.
                if (imageData == null)
                {
                    errors.Add("Не найден прилагаемый документ.");
                    return null;
                }
                var appliedFile =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.DocumentInfo.DocumentInfo_v3_1_1.
                        tAppliedFile()
                    {
                        Kind =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AppliedFile_v1_0_1.dApplied_file
                                .ФайлДокумента,
                        Name = imageData.FileName
                    };
                // The document code is always Иное and the applied file kind is always
                // ФайлДокумента. Name, number and issuing organ are copied as strings, and DocDate
                // goes through To<DateTime>.
                var documentInfo =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.DocumentInfo.DocumentInfo_v3_1_1.
                        tDocumentInfo()
                    {
                        CodeDocument =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AllDocuments.AllDocuments_v2_0_1
                                .dAllDocuments.Иное,
                        AppliedFile = appliedFile,
                        Name = attachmentRow["DocName"].ToString(),
                        Number = attachmentRow["DocNum"].ToString(),
                        Date = attachmentRow["DocDate"].To<System.DateTime>(),
                        IssueOrgan = attachmentRow["DocIssueOrgan"].ToString()
                    };
                // Series and description are optional and stay unset unless their cell is
                // non-null, non-DBNull and non-empty.
                if (!attachmentRow["DocSer"].IsNullOrDBNullOrEmpty())
                    documentInfo.Series = attachmentRow["DocSer"].ToString();

                if (!attachmentRow["DocDesc"].IsNullOrDBNullOrEmpty())
                    documentInfo.Desc = attachmentRow["DocDesc"].ToString();

                return documentInfo;
            }

            /// <summary>
            /// A positive linkAdr wins, and adr is then ignored. Zero, or a negative value such as
            /// the -1 used for an empty link, falls through to parsing adr.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                tAddressInpFull GetAddressInpFull3(int linkAdr, string adr)
            {
                if (linkAdr > 0)
                {
                    // SmevAdapterExtension is resolved from SimpleModelProvider on every call with
                    // a positive link. GetAddress is passed null as its first argument and the
                    // link id as its second.
                    Smev.SmevAdapterExtension smevAdapter = SimpleModelProvider.ResolveModel<Smev.SmevAdapterExtension>();
                    Allabex.SMU.DomainObjects.Data.AddressResult addressResult = smevAdapter.GetAddress(null, linkAdr);
                    // GetRegion looks up a record for addressResult.Region. When one is found, its
                    // OKTMO and OKATO overwrite the values on the result, and the AddressResult
                    // overload later reads them for Region and OKATO. When it is null, the values
                    // from GetAddress are kept.
                    Allabex.SMU.DomainObjects.Data.AddressResult.RegionClass addressResultRegion =
                        addressResult.GetRegion(addressResult.Region);
                    if (addressResultRegion != null)
                    {
                        addressResult.RegionOktmo = addressResultRegion.OKTMO;
                        addressResult.RegionOkato = addressResultRegion.OKATO;
                    }
                    return GetAddressInpFull3(addressResult);
                }
                return GetAddressInpFull3(adr);
            }
            /// <summary>
            /// Null or empty text gives null. Otherwise the text goes to the AddressResult
            /// constructor, and a result without a Region also gives null, so an address is built
            /// only when a region is present.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                tAddressInpFull GetAddressInpFull3(string adr)
            {
                if (string.IsNullOrEmpty(adr))
                    return null;

                var addressResult = new Allabex.SMU.DomainObjects.Data.AddressResult(adr);
                return addressResult.Region.IsNullOrDBNullOrEmpty() ? null : GetAddressInpFull3(addressResult);
            }
            /// <summary>
            /// Fills the schema address part by part. Each part is set only when its source values
            /// are non-empty, so a sparse AddressResult yields a sparse element.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                tAddressInpFull GetAddressInpFull3(Allabex.SMU.DomainObjects.Data.AddressResult addressResult)
            {
                if (addressResult == null)
                    return null;

                // OKATO comes from RegionOkato, which only the link route refreshes from
                // GetRegion. KLADR is always set to an empty string.
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                    tAddressInpFull address3 =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1
                            .tAddressInpFull
                        {
                            // код по ОКАТО только для объекта адресации является обязательным
                            OKATO = addressResult.RegionOkato,
                            KLADR = string.Empty
                        };
                // IsMatch with \d{6} is not anchored, so it accepts any Index that contains six
                // consecutive digits. For example, 420111 passes, 42011 fails, and 1234567 also
                // passes and is copied in full.
                if (!string.IsNullOrEmpty(addressResult.Index) &&
                    System.Text.RegularExpressions.Regex.IsMatch(addressResult.Index, @"\d{6}"))
                    address3.PostalCode = addressResult.Index;
                // Регион
                if (!string.IsNullOrEmpty(addressResult.RegionOktmo))
                    address3.Region =
                        addressResult.RegionOktmo
                            .GetEnumValueByXmlEnumValue<Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.
                                RegionsRF_v1_0_1.dRegionsRF>();
                // District, city, settlement and street each need both a name and a type. A name
                // without its type is dropped entirely, because the type string is what gets
                // mapped to the schema enum.
                if (!string.IsNullOrEmpty(addressResult.Rayon) && !string.IsNullOrEmpty(addressResult.RayonType))
                    address3.District =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                            tDistrict()
                        {
                            Name = addressResult.Rayon,
                            Type =
                                addressResult.RayonType
                                    .GetEnumValueByXmlEnumValue<
                                        Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.District_v1_0_1.
                                            dDistrict>()
                        };
                // Город
                if (!string.IsNullOrEmpty(addressResult.City) && !string.IsNullOrEmpty(addressResult.CityType))
                    address3.City =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1.
                            tCity()
                        {
                            Name = addressResult.City,
                            Type =
                                addressResult.CityType
                                    .GetEnumValueByXmlEnumValue<
                                        Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.City_v1_0_1.dCity>()
                        };

                // Сельский округ
                if (!string.IsNullOrEmpty(addressResult.Npunkt) && !string.IsNullOrEmpty(addressResult.NpunktType))
                {
                    // NpunktType picks exactly one of three elements: р-н fills UrbanDistrict, с/с
                    // fills SovietVillage, and any other type fills Locality. In each branch the
                    // same type string is mapped to that element's own directory enum.
                    switch (addressResult.NpunktType)
                    {
                        case "р-н":
                            // Административно-территориальная единица
                            address3.UrbanDistrict =
                                new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                                    AddressInput_v2_0_1.tUrbanDistrict()
                                {
                                    Name = addressResult.Npunkt,
                                    Type =
                                        addressResult.NpunktType
                                            .GetEnumValueByXmlEnumValue<
                                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.
                                                    UrbanDistrict_v1_0_1.dUrbanDistrict>()
                                };
                            break;
                        case "с/с":
                            address3.SovietVillage =
                                new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                                    AddressInput_v2_0_1.tSovietVillage()
                                {
                                    Name = addressResult.Npunkt,
                                    Type =
                                        addressResult.NpunktType
                                            .GetEnumValueByXmlEnumValue<
                                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.
                                                    SovietVillage_v1_0_1.dSovietVillage>()
                                };
                            break;
                        default:
                            address3.Locality =
                                new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                                    AddressInput_v2_0_1.tLocality()
                                {
                                    Name = addressResult.Npunkt,
                                    Type =
                                        addressResult.NpunktType
                                            .GetEnumValueByXmlEnumValue<
                                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.
                                                    InhabitedLocalities_v1_0_1.dInhabitedLocalities>()
                                };
                            break;
                    }
                }
                if (!string.IsNullOrEmpty(addressResult.Street) && !string.IsNullOrEmpty(addressResult.StreetType))
                    address3.Street = new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                        AddressInput_v2_0_1.tStreet()
                    {
                        Name = addressResult.Street,
                        Type =
                            addressResult.StreetType
                                .GetEnumValueByXmlEnumValue<
                                    Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Streets_v1_0_1.
                                        dStreets>()
                    };
                // House, Corp and Flat need no type column, because their types are fixed to
                // Здание, Корпус and Квартира. Each level is added only when its value is
                // non-empty.
                if (!string.IsNullOrEmpty(addressResult.House))
                    address3.Level1 = new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                        AddressInput_v2_0_1.tLevel1()
                    {
                        Value = addressResult.House,
                        // 1 Здание
                        Type =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.LocationLevel1_v1_0_1.
                                dLocationLevel1Type.Здание
                    };
                if (!string.IsNullOrEmpty(addressResult.Corp))
                    address3.Level2 =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.AddressInput_v2_0_1
                            .tLevel2()
                        {
                            Value = addressResult.Corp,
                            Type =
                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.LocationLevel2_v1_0_1.
                                    dLocationLevel2Type.Корпус
                        };
                if (!string.IsNullOrEmpty(addressResult.Flat))
                    address3.Apartment = new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.AddressInput.
                        AddressInput_v2_0_1.tApartment()
                    {
                        Value = addressResult.Flat,
                        Type =
                            Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Apartment.Apartment_v1_0_1.
                                dApartmentType.Квартира
                    };

                return address3;
            }
            /// <summary>
            /// Builds the version 5_0_4 request root and serializes it with the namespaces declared
            /// on the object. Object initializer members run in the order written, so messages from
            /// GetDocument5 reach errors before those from GetObjects5.
            /// </summary>
            private static System.Xml.XmlDocument GetKAISToGKN5(System.Data.DataSet data, string guid,
                System.Collections.Generic.IEnumerable<Allabex.SMU.DomainObjects.Smev.ImageData> imagesData,
                System.Collections.Generic.List<string> errors)
            {
                // GUID is the caller's guid unchanged, and VersionSoftware is the fixed string
                // shown.
                Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v5_0_4.KAISToGKN kaisToGkn =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v5_0_4.KAISToGKN
                    {
                        GUID = guid,
                        VersionSoftware = "21.1.0.20",
                        Title = GetTitle5(data),
                        Declarant = GetDeclarant5(data),
                        Document = GetDocument5(data, imagesData, errors),
                        Objects = GetObjects5(data, errors)
                    };
                // PrimaryNumber is optional; NumberRegFolder stays unset when that cell is null,
                // DBNull or empty.
                object primaryNumber = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "PrimaryNumber");
                if (!primaryNumber.IsNullOrDBNullOrEmpty())
                    kaisToGkn.NumberRegFolder = primaryNumber.ToString();
                // The errors list is not read here, so an XmlDocument is returned even when the
                // builders added messages to it.
                var xmlDocument =
                    Allabex.SMU.XML.Serialization.Serializer.
                        SerializeToXmlDocument<Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v5_0_4.
                            KAISToGKN>(kaisToGkn, kaisToGkn.Namespaces);
                return xmlDocument;
            }
            /// <summary>
            /// The declarant item always comes from GetGovernance5. An agent is attached only when
            /// ExistAgent converts to exactly 1; any other value, such as 0, leaves Agent unset.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSender
                GetDeclarant5(System.Data.DataSet data)
            {
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSender declarant =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSender
                    {
                        Item = GetGovernance5(data)
                    };
                int existAgent = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "ExistAgent").To<int>();
                if (existAgent == 1)
                    declarant.Agent = GetAgent5(data);
                return declarant;
            }
            private static
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSenderAgent
                GetAgent5(System.Data.DataSet data)
            {
                // Family and first names are always copied. Patronymic, e-mail, phone, SNILS and
                // post are each set only when their cell is non-empty, so absent values stay null
                // rather than becoming empty strings.
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSenderAgent agent =
                    new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v5_0_1.tSenderAgent
                    {
                        FamilyName = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentFm").ToString(),
                        FirstName = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentIm").ToString(),
                        Document = GetAgentDocument5(data)
                    };
                object agentOt = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentOt");
                if (!agentOt.IsNullOrDBNullOrEmpty())
                    agent.Patronymic = agentOt.ToString();

                object agentEmail = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentEmail");
                if (!agentEmail.IsNullOrDBNullOrEmpty())
                    agent.Email = agentEmail.ToString();

                object agentPhone = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentPhone");
                if (!agentPhone.IsNullOrDBNullOrEmpty())
                    agent.Telephone = agentPhone.ToString();

                object agentSsn = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentSsn");
                if (!agentSsn.IsNullOrDBNullOrEmpty())
                    agent.SNILS = agentSsn.ToString();

                object agentPost = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentPost");
                if (!agentPost.IsNullOrDBNullOrEmpty())
                    agent.Appointment = agentPost.ToString();

                return agent;
            }
            private static
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v5_0_2.tIdentityPersonDocument
                GetAgentDocument5(System.Data.DataSet data)
            {
                // AgentDocKind is matched against the XmlEnum values of
                // tIdentityPersonDocumentCodeDocument. Name, number and issuing organ are copied,
                // and the issue date is converted by To<DateTime>.
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v5_0_2.tIdentityPersonDocument
                    document =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v5_0_2.
                            tIdentityPersonDocument
                        {
                            CodeDocument =
                                Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocKind").ToString()
                                    .GetEnumValueByXmlEnumValue
                                    <Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v5_0_2.
                                        tIdentityPersonDocumentCodeDocument>(),
                            Name = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocName").ToString(),
                            Number = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocNum").ToString(),
                            Date = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocIssueDate").To<System.DateTime>(),
                            IssueOrgan = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocWhom").ToString()
                        };
                // The series is the one optional field of the agent document; it is set only when
                // AgentDocSer is non-empty.
                object agentDocSer = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocSer");
                if (!agentDocSer.IsNullOrDBNullOrEmpty())
                    document.Series = agentDocSer.ToString();
                return document;
            }
            private static
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Governance.Governance_v5_0_1.tGovernance
                GetGovernance5(System.Data.DataSet data)
            {
                // The governance code is always ОрганыМестногоСамоуправления, and the name comes
                // from DeclarantName. Address, e-mail and phone are optional, and the address goes
                // through GetAddressInpFull5, not the version 3 address builders.
                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Governance.Governance_v5_0_1.tGovernance
                    governance =
                        new Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Governance.Governance_v5_0_1.
                            tGovernance
                        {
                            GovernanceCode =
                                Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.
                                    GovernanceCode_v1_0_1.
                                    dGovernanceCode.ОрганыМестногоСамоуправления,
                            Name = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarantName").ToString()
                        };
                object declarantAddress = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarantAdr");
                if (!declarantAddress.IsNullOrDBNullOrEmpty())
                {
                    governance.Location = GetAddressInpFull5(declarantAddress.ToString());
                }
                object declarentEmail = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarentEmail");
                if (!declarentEmail.IsNullOrDBNullOrEmpty())
                    governance.Email = declarentEmail.ToString();

                object declarentPhone = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarentPhone");
                if (!declarentPhone.IsNullOrDBNullOrEmpty())
                    governance.Telephone = declarentPhone.ToString();
                return governance;
            }
        }
    }
}
