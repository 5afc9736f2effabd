/*
 * Builds the RequiredData block of an EGRP extract request from cells and tables of the DataSet in
 * smev2Data.Data. EgrpSubHistDoc reads the requested object type and an optional period. GetOwner
 * reads the right holder, and for a person it also pulls former names from the "old_fio" table and
 * former documents from the "old_docs" table. The result nests an ExtractSubject inside a
 * RequiredDataSubject inside a RequiredData. Codes that are not recognized for object type, usage
 * or period throw Exception, while an unrecognized owner kind is added to smev2Data.Errors and
 * gives null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Allabex.SMU.DomainObjects.Smev;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.AllComlpexTypeRestrictions;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.Categories;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.GovernanceCode;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.IdentityPersonDocument;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RAllComplexType;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RealtyGRP;
using Allabex.SMU.XML.Extensions;

// ReSharper disable once CheckNamespace
namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class EgrpAdapter
        {
            private static partial class GetRequiredData
            {
                #region Суть запроса 'Выписка об основных характеристиках и зарегистрированных правах на объект недвижимости'

                /// <summary>
                /// Assembles one subject-based extract request. The owner is resolved first, then
                /// the realty type, then the optional period, and each of these is attached to a
                /// single ExtractSubject. Territory is always set with Item = true, and Owners
                /// always holds exactly the one owner returned by GetOwner.
                /// </summary>
                private static RequiredData EgrpSubHistDoc(Smev2Data smev2Data)
                {
                    DataSet data = smev2Data.Data;

                    #region Параметры субъекта

                    // Параметры правообладателя
                    tOwner owner = GetOwner(smev2Data);

                    #region Указывается тип запрашиваемых данных

                    // Тип объекта недвижимости
                    RealtyType realtyType = new RealtyType
                    {
                        Items = new List<object>()
                    };

                    // The object-type cell is compared as a string against "1" to "8". Code "1"
                    // adds a bare true to realtyType.Items, while every other accepted code adds a
                    // tExtractSubjectObjectType wrapper. Any other value, including an empty cell,
                    // throws before the subject is built.
                    string objectType = DataSetUtils.GetCellValue(data, 0, 0, "objectType").ToString();
                    switch (objectType)
                    {
                        case "1":
                            realtyType.Items.Add(true);
                            break;
                        case "2":
                            // The parcel category text is converted into a dCategories value
                            // through GetEnumValueByXmlEnumValue. This cell is read only for code
                            // "2".
                            string objectParselKateg = DataSetUtils.GetCellValue(data, 0, 0, "ObjectParselKateg").ToString();
                            tExtractParcel extractParcel = new tExtractParcel
                            {
                                Category = objectParselKateg.GetEnumValueByXmlEnumValue<dCategories>()
                            };
                            tExtractSubjectObjectType extractSelectObjectType = new tExtractSubjectObjectType
                            {
                                Item = extractParcel
                            };
                            realtyType.Items.Add(extractSelectObjectType);
                            break;
                        case "3":
                            // For a room, Item is set to true and ItemElementName chooses which
                            // choice element it stands for. Only the three usage words below are
                            // accepted. The switch compares strings exactly, so a different case
                            // or extra spaces fall to the throwing default.
                            tExtractRoom extractRoom = new tExtractRoom { Item = true };
                            string objectRoomUsage = DataSetUtils.GetCellValue(data, 0, 0, "ObjectRoomUsage").ToString();
                            switch (objectRoomUsage)
                            {
                                case "нежилое":
                                    extractRoom.ItemElementName = tExtractRoomItemChoiceType.CommonPurposeNotLivingPlace;
                                    break;
                                case "квартира":
                                    extractRoom.ItemElementName = tExtractRoomItemChoiceType.Flat;
                                    break;
                                case "комната":
                                    extractRoom.ItemElementName = tExtractRoomItemChoiceType.Room;
                                    break;
                                default:
                                    throw new Exception("Не удалось распознать вид запрашиваемых данных.");
                            }
                            tExtractSubjectObjectType extractRoomObjectType = new tExtractSubjectObjectType
                            {
                                Item = extractRoom
                            };
                            realtyType.Items.Add(extractRoomObjectType);
                            break;
                        case "4":
                            // Same pattern as the room branch, but a building accepts only the two
                            // usage words below, mapped to the appointment choice elements.
                            tExtractBuilding extractBuilding = new tExtractBuilding { Item = true };
                            string objectBuildingUsage = DataSetUtils.GetCellValue(data, 0, 0, "ObjectBuildingUsage").ToString();
                            switch (objectBuildingUsage)
                            {
                                case "нежилое":
                                    extractBuilding.ItemElementName = tExtractBuildingItemChoiceType.AppointmentNotLiving;
                                    break;
                                case "жилое":
                                    extractBuilding.ItemElementName = tExtractBuildingItemChoiceType.LivingAppointment;
                                    break;
                                default:
                                    throw new Exception("Не удалось распознать вид запрашиваемых данных.");
                            }
                            tExtractSubjectObjectType extractBuildingObjectType = new tExtractSubjectObjectType
                            {
                                Item = extractBuilding
                            };
                            realtyType.Items.Add(extractBuildingObjectType);
                            break;
                        // Codes "5" to "8" need no further cell. Each one wraps a fixed dRealtyGRP
                        // value directly as the wrapper's Item.
                        case "5":
                            tExtractSubjectObjectType extractSelectObjectType1 = new tExtractSubjectObjectType
                            {
                                Item = dRealtyGRP.Сооружение
                            };
                            realtyType.Items.Add(extractSelectObjectType1);
                            break;
                        case "6":
                            tExtractSubjectObjectType extractSelectObjectType2 = new tExtractSubjectObjectType
                            {
                                Item = dRealtyGRP.ОбъектНезавершенногоСтроительства
                            };
                            realtyType.Items.Add(extractSelectObjectType2);
                            break;
                        case "7":
                            tExtractSubjectObjectType extractSelectObjectType3 = new tExtractSubjectObjectType
                            {
                                Item = dRealtyGRP.ПомещениеМашиноместо
                            };
                            realtyType.Items.Add(extractSelectObjectType3);
                            break;
                        case "8":
                            tExtractSubjectObjectType extractSelectObjectType4 = new tExtractSubjectObjectType
                            {
                                Item = dRealtyGRP.ЕНК
                            };
                            realtyType.Items.Add(extractSelectObjectType4);
                            break;
                        default:
                            throw new Exception("Не удалось распознать вид запрашиваемых данных.");
                    }

                    #endregion

                    // Субъект
                    ExtractSubject extractSubject = new ExtractSubject
                    {
                        // Параметры правообладателя
                        Owners = new List<tOwner> { owner },

                        // Местоположение
                        Territory = new ExtractSubjectTerritory { Item = true },

                        // Тип объекта недвижимости
                        RealtyType = realtyType,
                    };

                    #region Указывается период, за который необходимо получить запрашиваемую информацию

                    // The period selector is read as an int. A value of 0 skips this whole block,
                    // so DataPeriod stays unset. A value of 1 asks for a single date, and 2 asks
                    // for a range or a single bound.
                    int datePeriod = DataSetUtils.GetCellValue(data, 0, 0, "datePeriod").To<int>();
                    if (datePeriod != default)
                    {
                        Data_Period dataPeriod = new Data_Period();

                        switch (datePeriod)
                        {
                            // With selector 1, the "date" cell is converted to DateTime and stored
                            // with the Date choice.
                            case 1: // конкретный период
                                dataPeriod.ItemElementName = DataPeriodItemChoiceType.Date;
                                dataPeriod.Item = DataSetUtils.GetCellValue(data, 0, 0, "date").To<DateTime>();
                                break;
                            case 2:
                                // Both bounds are read as raw objects so that their emptiness can
                                // be tested before any DateTime conversion.
                                object dateStart = DataSetUtils.GetCellValue(data, 0, 0, "dateStart");
                                object dateEnd = DataSetUtils.GetCellValue(data, 0, 0, "dateEnd");

                                // When both bounds are present they form an Interval under the
                                // Period choice. For example, dateStart filled and dateEnd filled
                                // give Period containing both dates.
                                if (!dateStart.IsNullOrDBNullOrEmpty() && !dateEnd.IsNullOrDBNullOrEmpty())
                                {
                                    Interval interval = new Interval
                                    {
                                        DateStart = dateStart.To<DateTime>(),
                                        DateEnd = dateEnd.To<DateTime>()
                                    };
                                    dataPeriod.ItemElementName = DataPeriodItemChoiceType.Period;
                                    dataPeriod.Item = interval;
                                }
                                else
                                {
                                    // This branch is reached only when at least one bound is
                                    // empty, so at most one of the two checks below succeeds. The
                                    // single present bound is stored under its own DateStart or
                                    // DateEnd choice.
                                    if (!dateStart.IsNullOrDBNullOrEmpty())
                                    {
                                        dataPeriod.ItemElementName = DataPeriodItemChoiceType.DateStart;
                                        dataPeriod.Item = dateStart.To<DateTime>();
                                    }

                                    if (!dateEnd.IsNullOrDBNullOrEmpty())
                                    {
                                        dataPeriod.ItemElementName = DataPeriodItemChoiceType.DateEnd;
                                        dataPeriod.Item = dateEnd.To<DateTime>();
                                    }
                                }

                                break;
                            default:
                                // Any selector other than 0, 1 or 2 throws, the same way an
                                // unknown object type does.
                                throw new Exception("Не удалось распознать вид запрашиваемых данных.");
                        }
                        
                        extractSubject.DataPeriod = dataPeriod;
                    }

                    #endregion

                    // The subject is wrapped twice, first in RequiredDataSubject and then in
                    // RequiredData, to form the value the method returns.
                    RequiredDataSubject requiredDataSubject = new RequiredDataSubject
                    {
                        Item = extractSubject
                    };

                    RequiredData requiredData = new RequiredData
                    {
                        Item = requiredDataSubject
                    };

                    #endregion

                    return requiredData;
                }

                #endregion

                #region Параметры правообладателя

                /// <summary>
                /// Builds the right holder from the cells read with the first index argument 1. It
                /// picks one of four owner shapes by owner_key, and each shape is stored in
                /// owner.Item.
                /// </summary>
                private static tOwner GetOwner(Smev2Data smev2Data)
                {
                    DataSet data = smev2Data.Data;

                    tOwner owner = new tOwner();

                    // owner_key selects the shape: 1 for a person, 2 for an organization, 3 for a
                    // foreign organization and 4 for a governance body.
                    int ownerKey = DataSetUtils.GetCellValue(data, 1, 0, "owner_key").To<int>();

                    switch (ownerKey)
                    {
                        case 1:
                            #region Физическое лицо

                            // ФИО
                            tFIO ownerFio = new tFIO
                            {
                                Surname = DataSetUtils.GetCellValue(data, 1, 0, "fm").ToString(),
                                First = DataSetUtils.GetCellValue(data, 1, 0, "im").ToString(),
                                Patronymic = DataSetUtils.GetCellValue(data, 1, 0, "ot").ToString()
                            };

                            // Документ, удостоверяющий личность
                            pIdentityPersonDocument_v1 ownerDocument = new pIdentityPersonDocument_v1
                            {
                                CodeDocument = DataSetUtils.GetCellValue(data, 1, 0, "doc_kind")
                                    .ToString().GetEnumValueByXmlEnumValue<dIdentityPersonDocument>(), // Код документа ЕСКЗ-ЕГРП

                                Name = DataSetUtils.GetCellValue(data, 1, 0, "doc_name")
                                    .ToString(), // Наименование документа

                                Series = DataSetUtils.GetCellValue(data, 1, 0, "doc_s").ToString(), // Серия документа

                                Number = DataSetUtils.GetCellValue(data, 1, 0, "doc_n").ToString(), // Номер документа

                                Date = DataSetUtils.GetCellValue(data, 1, 0, "doc_issue_date")
                                    .To<DateTime>(), // Дата выдачи документа

                                IssueOrgan = DataSetUtils.GetCellValue(data, 1, 0, "doc_issue")
                                    .ToString() // Наименование органа, выдавшего документ
                            };

                            // Besides the current name and document, the person carries lists of
                            // former names and former documents from separate tables. Each list is
                            // null when its table has no rows.
                            tPersonOwner ownerFl = new tPersonOwner
                            {
                                FIO = ownerFio, // Фамилия имя отчество
                                DateBirth = DataSetUtils.GetCellValue(data, 1, 0, "dob")
                                    .To<DateTime>(), // Дата рождения
                                Document = ownerDocument, // Документ, удостоверяющий личность
                                FIO_List = GetOldFio(data),
                                PersonDocuments = GetOldPersonDocuments(data)
                            };

                            // СНИЛС
                            string snils = DataSetUtils.GetCellValue(data, 1, 0, "snils").ToString();
                            // SNILS is optional. When it is filled, its digits are reformatted
                            // into the grouped form; when it is empty, Snils is left unset.
                            if (!snils.IsNullOrDBNullOrEmpty() && snils != null)
                            {
                                // Every non-digit is stripped, the digits are parsed as a long,
                                // and the result is formatted with a zero-padded pattern. For
                                // example, "012 345 678 90" becomes 1234567890, which is formatted
                                // back as "012-345-678 90", so the leading zero survives. A value
                                // with no digits at all makes long.Parse throw.
                                snils = long.Parse(Regex.Replace(snils, @"\D", "")).ToString("000-000-000 00");
                                ownerFl.Snils = snils;
                            }

                            owner.Item = ownerFl;

                            #endregion

                            break;
                        case 2:
                            #region Юр. лицо

                            // Name, INN and OGRN are always copied through ToString, while the
                            // registration date is set only when its cell is not empty.
                            tOrganizationOwner ownerUl = new tOrganizationOwner
                            {
                                // Полное корректное наименование организации
                                Name = DataSetUtils.GetCellValue(data, 1, 0, "ul_name").ToString(),
                                // ИНН организации
                                INN = DataSetUtils.GetCellValue(data, 1, 0, "inn").ToString(),
                                //ОГРН организации 
                                CodeOGRN = DataSetUtils.GetCellValue(data, 1, 0, "ogrn").ToString()
                            };
                            object regDate = DataSetUtils.GetCellValue(data, 1, 0, "reg_date");
                            if (!regDate.IsNullOrDBNullOrEmpty())
                                ownerUl.RegDate = regDate.To<DateTime>(); // Дата регистрации организации

                            owner.Item = ownerUl;

                            #endregion


                            break;
                        case 3:
                            #region Иностранное юр. лицо

                            // For a foreign organization, the name and country are always copied.
                            // The registration number and registration date are each optional and
                            // are set independently.
                            tForeignOrganizationOwner ownerForeignUl = new tForeignOrganizationOwner
                            {
                                // Полное корректное наименование иностранной организации
                                Name = DataSetUtils.GetCellValue(data, 1, 0, "f_ul_name").ToString(),
                                Country = DataSetUtils.GetCellValue(data, 1, 0, "f_ul_country")
                                    .ToString() // Наименование страны (формы организации) происхождения
                            };
                            //Регистрационный номер
                            object regNumber = DataSetUtils.GetCellValue(data, 1, 0, "f_ul_reg_num");
                            if (!regNumber.IsNullOrDBNullOrEmpty()) ownerForeignUl.RegNumber = regNumber.ToString();
                            // Дата регистрации
                            object regForeignDate = DataSetUtils.GetCellValue(data, 1, 0, "f_ul_reg_date");
                            if (!regForeignDate.IsNullOrDBNullOrEmpty())
                                ownerForeignUl.RegDate = regForeignDate.To<DateTime>();

                            owner.Item = ownerForeignUl;

                            #endregion

                            break;
                        case 4:
                            #region Управление

                            // The governance code text is converted into a dGovernance_Code value
                            // through GetEnumValueByXmlEnumValue.
                            tGovernanceOwner ownerGv = new tGovernanceOwner
                            {
                                // Наименование государственного (муниципального) образования
                                Name = DataSetUtils.GetCellValue(data, 1, 0, "gov_name").ToString(),
                                // Код государственного (муниципального) образования
                                GovernanceCode = DataSetUtils.GetCellValue(data, 1, 0, "gov_code")
                                    .ToString().GetEnumValueByXmlEnumValue<dGovernance_Code>()
                            };

                            owner.Item = ownerGv;

                            #endregion

                            break;
                        default:
                            // Unlike the object-type branches, an unknown owner kind does not
                            // throw. The message is added to smev2Data.Errors and null is returned
                            // to EgrpSubHistDoc.
                            smev2Data.Errors.Add("Не удалось распознать тип правообладателя.");
                            return null;
                    }

                    return owner;
                }

                /// <summary>
                /// Turns every row of the "old_fio" table into a tFIO, in row order. An empty table
                /// gives null rather than an empty list, so the former-names element stays unset.
                /// The list capacity is sized to the row count.
                /// </summary>
                private static List<tFIO> GetOldFio(DataSet data)
                {
                    DataTable fioTable = data.Tables["old_fio"];

                    if (fioTable.Rows.Count == 0)
                        return null;

                    List<tFIO> fioList = new List<tFIO>(fioTable.Rows.Count);

                    foreach (DataRow row in fioTable.Rows.Cast<DataRow>())
                    {
                        tFIO fio = new tFIO
                        {
                            Surname = row["fm"].ToString(),
                            First = row["im"].ToString(),
                        };

                        // Surname and first name are always copied. The patronymic is set only
                        // when its cell is non-empty, so a missing value leaves the field null
                        // instead of an empty string.
                        object patronymic = row["ot"];
                        if (!patronymic.IsNullOrDBNullOrEmpty())
                            fio.Patronymic = patronymic.ToString();


                        fioList.Add(fio);
                    }

                    return fioList;
                }

                /// <summary>
                /// Turns every row of the "old_docs" table into a pIdentityPersonDocument_v1_new,
                /// in row order. Like GetOldFio, it returns null when the table has no rows.
                /// </summary>
                private static List<pIdentityPersonDocument_v1_new> GetOldPersonDocuments(DataSet data)
                {
                    DataTable docsTable = data.Tables["old_docs"];

                    if (docsTable.Rows.Count == 0)
                        return null;

                    List<pIdentityPersonDocument_v1_new> documentList = new List<pIdentityPersonDocument_v1_new>(docsTable.Rows.Count);

                    foreach (DataRow row in docsTable.Rows.Cast<DataRow>())
                    {
                        // Document type, number and issue date are always filled for each row.
                        // Name, series and issuing body are each copied only when their cell is
                        // non-empty.
                        var document = new pIdentityPersonDocument_v1_new
                        {
                            CodeDocument = row["doc_type"].ToString().GetEnumValueByXmlEnumValue<dIdentityPersonDocument>(),
                            Number = row["doc_num"].ToString(),
                            Date = row["doc_issue_date"].To<DateTime>(),
                        };

                        object docName = row["doc_name"];
                        if (!docName.IsNullOrDBNullOrEmpty())
                            document.Name = docName.ToString();

                        object series = row["doc_ser"];
                        if (!series.IsNullOrDBNullOrEmpty())
                            document.Series = series.ToString();

                        object issuer = row["doc_issuer"];
                        if (!issuer.IsNullOrDBNullOrEmpty())
                            document.IssueOrgan = issuer.ToString();


                        documentList.Add(document);
                    }

                    return documentList;
                }

                #endregion
            }
        }
    }
}
