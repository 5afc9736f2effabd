/*
 * Builds the request payload for an EGRP extract from form values held in the DataSet carried by
 * Smev2Data. GetRequiredData.Resolve picks a builder from an object code. Each builder shown calls
 * GetRequiredObject, which classifies the object as a land parcel or another kind of real estate,
 * and then wraps the result in the RequiredData nesting that the request types expect. Address
 * text goes through GetLocation, which leaves the filling of the address to
 * RosreestrAdapter.FillLocation. A label the code cannot classify adds a message to
 * smev2Data.Errors and makes GetRequiredObject return null instead of throwing, while an unknown
 * object code in Resolve throws.
 */
using System;
using System.Collections.Generic;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.XML.Extensions;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class EgrpAdapter
        {
            /// <summary>
            /// Reads every object field by column name from the DataSet cell at arguments (1, 0).
            /// An optional field is copied only when its cell is not null, DBNull or empty, so a
            /// missing value leaves the XML property unset. Returns null after adding a message to
            /// smev2Data.Errors when ObjectType, ObjectType1 or the room or building usage is not
            /// one of the listed labels. Matching is exact string comparison, so any difference in
            /// case or spacing falls to a default branch.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObject GetRequiredObject(Smev2Data smev2Data)
            {
                System.Data.DataSet dataSet = smev2Data.Data;
                var reqObject = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObject();

                // Only the two labels below produce an object; anything else reaches the default
                // branch at the end.
                switch (Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectType").ToString())
                {
                    // Land-parcel branch. The cadastral number is always set from the cell text,
                    // while area, address and extra info are added only when present.
                    case "Земельный участок":
                        {
                            var parcelDescription = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.DescriptionCadastralNumbers
                            {
                                CadastralNumber = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelCadastralNum").ToString()
                            };

                            var parcelArea = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelArea");
                            // Area is emitted only when a value exists, and the unit falls back to
                            // the XML enum value "055" when ParcelAreaUnit is blank. For example,
                            // ParcelArea 1200 with an empty unit gives Value 1200 and the dUnit
                            // member whose XML enum value is "055".
                            if (!parcelArea.IsNullOrDBNullOrEmpty())
                            {
                                var parcelAreaUnit = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelAreaUnit");

                                parcelDescription.Areas = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tArea
                                {
                                    Value = parcelArea.To<decimal>(),
                                    Unit = (!parcelAreaUnit.IsNullOrDBNullOrEmpty()
                                        ? parcelAreaUnit.ToString()
                                        : "055").GetEnumValueByXmlEnumValue<Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.Unit.dUnit>()
                                };
                            }

                            var parcelAdr = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelAdr");
                            // The raw address string is turned into a structured location by
                            // GetLocation.
                            if (!parcelAdr.IsNullOrDBNullOrEmpty())
                                parcelDescription.Location = GetLocation(smev2Data, parcelAdr.ToString());

                            // The request types need this nesting: DescriptionCadastralNumbers
                            // sits in ParcelDescription.Item, which becomes the Description of
                            // tRequiredObjectParcel.
                            var parcel = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.ParcelDescription
                            {
                                Item = parcelDescription
                            };

                            var requiredObjectParcel = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObjectParcel
                            {
                                Description = parcel
                            };

                            var parcelName = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelName");
                            var parcelAddInfo = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ParcelAddInfo");

                            // DopInfo is created only if at least one of name or additional info
                            // exists, so an empty info element is never attached.
                            if (!parcelName.IsNullOrDBNullOrEmpty() || !parcelAddInfo.IsNullOrDBNullOrEmpty())
                            {
                                var objectDopInfo = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tDopInfoParcel();

                                if (!parcelName.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.Name = parcelName.ToString();

                                if (!parcelAddInfo.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.InfoAdd = parcelAddInfo.ToString();

                                requiredObjectParcel.DopInfo = objectDopInfo;
                            }

                            reqObject.Item = requiredObjectParcel;
                            break;
                        }
                    // Other-object branch. ObjectType1 chooses what goes into
                    // extractObjectType.Item: a room or building object with its own usage choice,
                    // or a fixed dRealtyGRP member for the remaining kinds.
                    case "Объект недвижимого имущества":
                        {
                            var extractObjectType = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tExtractObjectType();

                            switch (Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectType1").ToString())
                            {
                                case "Помещение":
                                    {
                                        var room = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tExtractRoomRequred();

                                        // Room usage selects which choice element the room
                                        // carries. The stored value is just true, so the chosen
                                        // ItemElementName itself encodes the usage. An
                                        // unrecognised usage abandons the whole object with an
                                        // error.
                                        switch (Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectRoomUsage").ToString())
                                        {
                                            case "нежилое":
                                                room.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType.tExtractRoomItemChoiceType.ПомещениеНежилое;
                                                room.Item = true;
                                                break;
                                            case "квартира":
                                                room.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType.tExtractRoomItemChoiceType.ПомещениеКвартира;
                                                room.Item = true;
                                                break;
                                            case "комната":
                                                room.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType.tExtractRoomItemChoiceType.ПомещениеКомната;
                                                room.Item = true;
                                                break;
                                            default:
                                                smev2Data.Errors.Add("Не удалось распознать тип помещения.");

                                                return null;
                                        }

                                        extractObjectType.Item = room;

                                        break;
                                    }
                                case "Здание":
                                    {
                                        var building = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tExtractBuildingRequred();

                                        // Same pattern as rooms: the element name picks
                                        // non-residential or residential, Item is the flag true,
                                        // and any other usage aborts with an error.
                                        switch (Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectBuildingUsage").ToString())
                                        {
                                            case "нежилое":
                                                building.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType.tExtractBuildingItemChoiceType.ЗданиеНежилое;
                                                building.Item = true;
                                                break;
                                            case "жилое":
                                                building.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType.tExtractBuildingItemChoiceType.ЗданиеЖилое;
                                                building.Item = true;
                                                break;
                                            default:
                                                smev2Data.Errors.Add("Не удалось распознать тип здания.");

                                                return null;
                                        }

                                        extractObjectType.Item = building;

                                        break;
                                    }
                                // These kinds need no sub-fields; each maps straight to one
                                // dRealtyGRP member.
                                case "Сооружение":
                                    extractObjectType.Item = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RealtyGRP.dRealtyGRP._221;

                                    break;
                                case "Объект незавершенного строительства":
                                    extractObjectType.Item = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RealtyGRP.dRealtyGRP._222;
                            
                                    break;
                                case "Предприятие как имущественный комплекс (ПИК)":
                                    extractObjectType.Item = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RealtyGRP.dRealtyGRP._223;
                            
                                    break;
                                case "Участки недр":
                                    extractObjectType.Item = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RealtyGRP.dRealtyGRP._224;
                             
                                    break;
                                // An unknown ObjectType1 stops the build here, so none of the
                                // number, area, address or info fields below are read.
                                default:
                                    smev2Data.Errors.Add("Не удалось распознать тип объекта.");

                                    return null;
                            }

                            // The object kind goes into ObjKind; the optional parts below are
                            // attached to this same instance.
                            var tRequiredObjectObject = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObjectObject
                            {
                                ObjKind = extractObjectType
                            };

                            var objectCadastralNum = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectCadastralNum");
                            var objectConditionalNum = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectConditionalNum");
                            // ItemElementName and Item hold a single choice, so only one number
                            // can be emitted. The conditional-number check runs second, so when
                            // both cells are filled it overwrites the cadastral one. For example,
                            // cadastral "A" with conditional "B" yields УсловныйНомер "B".
                            if (!objectCadastralNum.IsNullOrDBNullOrEmpty() || !objectConditionalNum.IsNullOrDBNullOrEmpty())
                            {
                                var tRequiredObjectObjectCadastralNumbers = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObjectObjectCadastralNumbers();

                                if (!objectCadastralNum.IsNullOrDBNullOrEmpty())
                                {
                                    tRequiredObjectObjectCadastralNumbers.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObjectObjectCadastralNumbersItemChoiceType.КадастровыйНомер;

                                    tRequiredObjectObjectCadastralNumbers.Item = objectCadastralNum.ToString();
                                }

                                if (!objectConditionalNum.IsNullOrDBNullOrEmpty())
                                {
                                    tRequiredObjectObjectCadastralNumbers.ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObjectObjectCadastralNumbersItemChoiceType.УсловныйНомер;

                                    tRequiredObjectObjectCadastralNumbers.Item = objectConditionalNum.ToString();
                                }

                                tRequiredObjectObject.CadastralNumbers = tRequiredObjectObjectCadastralNumbers;
                            }

                            var objectArea = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectArea");

                            // Same rule as parcel area: the value is converted to decimal, and the
                            // unit defaults to the XML enum value "055" when ObjectAreaUnit is
                            // blank.
                            if (!objectArea.IsNullOrDBNullOrEmpty())
                            {
                                var objectAreaUnit = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectAreaUnit");

                                tRequiredObjectObject.Area = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tArea
                                {
                                    Value = objectArea.To<decimal>(),
                                    Unit = (!objectAreaUnit.IsNullOrDBNullOrEmpty()
                                        ? objectAreaUnit.ToString()
                                        : "055").GetEnumValueByXmlEnumValue<Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.Unit.dUnit>()
                                };
                            }

                            var objectAdr = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectAdr");
                            // The address is resolved the same way as for parcels; without an
                            // address cell, Location stays unset.
                            if (!objectAdr.IsNullOrDBNullOrEmpty())
                                tRequiredObjectObject.Location = GetLocation(smev2Data, objectAdr.ToString());
                            var objectName = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectName");
                            var objectLetter = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectLetter");
                            var objectInventoty = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectInventoty");
                            var objectAddInfo = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 1, 0, "ObjectAddInfo");

                            // The additional-info block is built only when any of the four cells
                            // has a value, and each property is set independently. For example,
                            // only ObjectLetter filled gives a tDopInfo with just Letter.
                            if (!objectName.IsNullOrDBNullOrEmpty() || !objectLetter.IsNullOrDBNullOrEmpty() || !objectInventoty.IsNullOrDBNullOrEmpty() || !objectAddInfo.IsNullOrDBNullOrEmpty())
                            {
                                var objectDopInfo = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tDopInfo();

                                if (!objectName.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.Name = objectName.ToString();

                                if (!objectLetter.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.Letter = objectLetter.ToString();

                                if (!objectInventoty.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.Inventory = objectInventoty.ToString();

                                if (!objectAddInfo.IsNullOrDBNullOrEmpty())
                                    objectDopInfo.InfoAdd = objectAddInfo.ToString();

                                tRequiredObjectObject.DopInfo = objectDopInfo;
                            }

                            reqObject.Item = tRequiredObjectObject;
                            break;
                        }
                    // An ObjectType that matches neither label is reported through Errors rather
                    // than thrown, and the caller receives null.
                    default:
                        smev2Data.Errors.Add("Не удалось распознать тип объекта.");

                        return null;
                }

                // Reached only through one of the two successful branches, so Item is either a
                // tRequiredObjectParcel or a tRequiredObjectObject.
                return reqObject;
            }
            /// <summary>
            /// Wraps the address text in an AddressResult, creates an empty pAddress_v1_new, and
            /// lets RosreestrAdapter.FillLocation populate it. The same smev2Data is passed along
            /// so that call works on the same request context. The instance it filled is returned.
            /// </summary>
            private static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.AllComlpexTypeRestrictions.pAddress_v1_new GetLocation(Smev2Data smev2Data, string adr)
            {
                var addressResult = new Allabex.SMU.DomainObjects.Data.AddressResult(adr);

                var location = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.AllComlpexTypeRestrictions.pAddress_v1_new();
                Smev.RosreestrAdapter.FillLocation(smev2Data, location, addressResult);

                return location;
            }
            private static partial class GetRequiredData
            {
                /// <summary>
                /// Dispatches from an object code to the builder for that request shape; each case
                /// returns that builder's RequiredData directly.
                /// </summary>
                public static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData Resolve(string objCode, Smev2Data smev2Data)
                {
                    // Lower-casing makes the match case-insensitive, so "MsuEgrpObjDos" and
                    // "msuegrpobjdos" both reach EgrpObjDos.
                    switch (objCode.ToLower())
                    {
                        case "msuegrpobjdos":
                            return EgrpObjDos(smev2Data);
                        case "egrpobjperdoc":
                            return EgrpObjPerDoc(smev2Data);
                        case "egrpsprpravdoc":
                            return EgrpSprPravDoc(smev2Data);
                        case "msuegrpsubhistdoc":
                            return EgrpSubHistDoc(smev2Data);
                        default:
                            // Unlike classification failures inside GetRequiredObject, an unknown
                            // code is not reported through Errors but raised as a plain Exception
                            // naming the code.
                            throw new Exception("Неопределён метод для " + objCode + ".");
                    }
                }

                /// <summary>
                /// Builds a single-object realty extract request: the object from GetRequiredObject
                /// becomes the only entry of ExtractRealty.Objects.
                /// </summary>
                private static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData EgrpObjDos(Smev2Data smev2Data)
                {
                    var reqObject = EgrpAdapter.GetRequiredObject(smev2Data);

                    var extractRealty = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.ExtractRealty
                    {
                        Objects = new System.Collections.Generic.List<Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObject>() { reqObject }
                    };

                    // ItemElementName must agree with the type put in Item; here
                    // ВыпискаОбОбъектеНедвижимости is paired with ExtractRealty.
                    var reqDataRealty = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredDataRealty
                    {
                        ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredDataRealtyItemChoiceType.ВыпискаОбОбъектеНедвижимости,
                        Item = extractRealty
                    };

                    var requiredData = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData
                    {
                        Item = reqDataRealty
                    };

                    return requiredData;
                }

                /// <summary>
                /// Same flow as EgrpObjDos, but the object goes into an ExtractRealtyList and the
                /// choice is ВыпискаОВозможныхПравахНаНедвижимость. The choice name and the Item
                /// type must stay paired if either one changes.
                /// </summary>
                private static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData EgrpObjPerDoc(Smev2Data smev2Data)
                {
                    var reqObject = EgrpAdapter.GetRequiredObject(smev2Data);

                    var extractRealtyList = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.ExtractRealtyList
                    {
                        Objects = new System.Collections.Generic.List<Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObject>() { reqObject }
                    };

                    var reqDataRealty = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredDataRealty
                    {
                        ItemElementName = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredDataRealtyItemChoiceType.ВыпискаОВозможныхПравахНаНедвижимость,
                        Item = extractRealtyList
                    };

                    var requiredData = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData
                    {
                        Item = reqDataRealty
                    };

                    return requiredData;
                }

                /// <summary>
                /// Builds a document-based request: the object from GetRequiredObject goes into a
                /// ContentDocument together with optional document details.
                /// </summary>
                private static Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData EgrpSprPravDoc(Smev2Data smev2Data)
                {
                    var dataSet = smev2Data.Data;

                    var reqObject = EgrpAdapter.GetRequiredObject(smev2Data);

                    // The document code is fixed to dAllDocuments._30 whatever the input is, and
                    // the single required object is the only list entry.
                    var contentDocument = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.ContentDocument
                    {
                        Code_Document = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.AllDocuments.dAllDocuments._30,
                        Objects = new List<Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.tRequiredObject> { reqObject }
                    };

                    // Document fields are read at arguments (0, 0), while the object fields in
                    // GetRequiredObject come from (1, 0). Each is copied only when non-empty.
                    var docname = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "docname");
                    if (!docname.IsNullOrDBNullOrEmpty())
                        contentDocument.Name = docname.ToString();

                    var docserie = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "docserie");
                    if (!docserie.IsNullOrDBNullOrEmpty())
                        contentDocument.Series = docserie.ToString();

                    var docnumber = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "docnumber");
                    if (!docnumber.IsNullOrDBNullOrEmpty())
                        contentDocument.Number = docnumber.ToString();

                    var docdate = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "docdate");
                    // The date is the only document field converted to a typed value; it goes
                    // through To<DateTime> rather than being stored as text.
                    if (!docdate.IsNullOrDBNullOrEmpty())
                        contentDocument.Date = docdate.To<DateTime>();

                    var issueorgan = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "issueorgan");
                    if (!issueorgan.IsNullOrDBNullOrEmpty())
                        contentDocument.IssueOrgan = issueorgan.ToString();

                    var describe = Allabex.SMU.Utils.Utils.DataSetUtils.GetCellValue(dataSet, 0, 0, "describe");
                    if (!describe.IsNullOrDBNullOrEmpty())
                        contentDocument.DescribeContract = describe.ToString();

                    // ContentDocument is wrapped first in RequiredDataDocument and then in
                    // RequiredData, mirroring how the realty builders wrap their extract.
                    var requireDataProtocol = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredDataDocument
                    {
                        Item = contentDocument
                    };

                    var requiredData = new Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP.RequiredData
                    {
                        Item = requireDataProtocol
                    };
                    return requiredData;
                }

            }
        }
    }
}
