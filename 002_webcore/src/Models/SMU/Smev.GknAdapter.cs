/*
 * Builds a RequestGKN object for a request to the state real estate cadastre from a Smev2Data
 * record. The caller supplies the document Guid; the request body combines a declarant read from
 * table 2, row 0 of the dataset and from SMU settings, required data resolved by object code,
 * delivery and service settings obtained from RosreestrAdapter, and one fixed applied document.
 * Optional agent and attorney fields are set only when their cells hold a value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.SMU.DomainModels.Models;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGKN.STDRequestGKN;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.AgentKind;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.AllDocuments;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.DeclarantKind;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.GovernanceCode;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.IdentityPersonDocument;
using Allabex.SMU.XML.Extensions;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RAllComplexType;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class GknAdapter
        {
            public static RequestGKN GetRequestGKN(Smev2Data smev2Data, Guid guid)
            {
                var requestGKN = new RequestGKN
                {
                    Document = GetDocument(guid),
                    Request = GetRequest(smev2Data)
                };
                return requestGKN;
            }

            private static eDocument GetDocument(Guid guid)
            {
                var document = new eDocument {GUID = guid.ToString()};
                return document;
            }

            /// <summary>
            /// Fills the five request parts in one initializer; the required data depends on
            /// smev2Data.ObjCode through GetRequiredData.Resolve.
            /// </summary>
            private static Request GetRequest(Smev2Data smev2Data)
            {
                var request = new Request
                {
                    Declarant = GetDeclarant(smev2Data),
                    RequiredData = GetRequiredData.Resolve(smev2Data.ObjCode, smev2Data),
                    Delivery = RosreestrAdapter.GetDelivery(),
                    AppliedDocuments = GetAppliedDocuments(),
                    MunicipalService = GetMunicipalService(smev2Data)
                };
                return request;
            }

            private static tOwner GetDeclarant(Smev2Data smev2Data)
            {
                // The settings lookup is asynchronous and is waited on synchronously here, since
                // this builder is not async.
                var settingsModel = SimpleModelProvider.ResolveModel<SmuSettingsModel>(smev2Data.DataSource);
                var declarantCertType = settingsModel.GetValueAsync(smev2Data.DataSource, smev2Data.ObjCode, "NASTR_DECLARANT_CERT_TYPE").GetAwaiter().GetResult();
                // Only the exact settings text "Орган гос.власти субъектов РФ" selects Item20; any
                // other value, including a missing one, selects Item21.
                var declarantKind = declarantCertType == "Орган гос.власти субъектов РФ" ? dDeclarantKind.Item20 : dDeclarantKind.Item21;
                
                var owner = new tOwner
                {
                    DeclarantKind = declarantKind,
                    Item = GetGovernance(smev2Data.Data)
                };
                return owner;
            }

            private static tGovernance GetGovernance(DataSet data)
            {
                // Organisation name, email and phone come from table 2, row 0, and the governance
                // code is always Item2.
                var governance = new tGovernance
                {
                    Name = DataSetUtils.GetCellValue(data, 2, 0, "sbj_name").ToString(),
                    GovernanceCode = dGovernance_Code.Item2,
                    Email = DataSetUtils.GetCellValue(data, 2, 0, "sbj_email").ToString(),
                    Phone = DataSetUtils.GetCellValue(data, 2, 0, "sbj_phone").ToString(),
                    Agent = GetAgent(data)
                };
                return governance;
            }

            private static tAgent GetAgent(DataSet data)
            {
                tFIO fio = new tFIO
                {
                    Surname = DataSetUtils.GetCellValue(data, 2, 0, "ag_fm").ToString(),
                    First = DataSetUtils.GetCellValue(data, 2, 0, "ag_im").ToString(),
                    Patronymic = DataSetUtils.GetCellValue(data, 2, 0, "ag_ot").ToString()
                };

                // The document kind cell is converted to a dIdentityPersonDocument value with
                // GetEnumValueByXmlEnumValue; series, number and issuing body are copied as text.
                var document = new pIdentityPersonDocument_v1
                {
                    CodeDocument = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_kind").ToString().GetEnumValueByXmlEnumValue<dIdentityPersonDocument>(),
                    Series = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_s").ToString(),
                    Number = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_n").ToString(),
                    IssueOrgan = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_issue").ToString()
                };
                var documentDate = DataSetUtils.GetCellValue(data, 2, 0, "ag_doc_issue_date");
                // The issue date is set only when the cell holds a value, so an empty cell leaves
                // Date unset.
                if (!documentDate.IsNullOrDBNullOrEmpty()) document.Date = documentDate.To<System.DateTime>();

                tApplied_Document attorneyDoc = null;
                var attorneyDocKind = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_kind");
                var attorneyDocNumber = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_n");
                // A power-of-attorney document is attached only when both its kind and its number
                // are filled; otherwise AttorneyDocument stays null.
                if (!attorneyDocKind.IsNullOrDBNullOrEmpty() && !attorneyDocNumber.IsNullOrDBNullOrEmpty())
                {
                    // The attorney document is always declared as one copy of one sheet.
                    var quantity = new tQuantity
                    {
                        ItemElementName = tQuantityItemChoiceType3.QuantitySheet,
                        Item = new tQuantityAttribute
                        {
                            Quantity = "1",
                            QuantitySheet = "1"
                        }
                    };
                    attorneyDoc = new tApplied_Document
                    {
                        CodeDocument = attorneyDocKind.ToString().GetEnumValueByXmlEnumValue<dAllDocuments>(),
                        Series = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_s").ToString(),
                        Number = attorneyDocNumber.ToString(),
                        IssueOrgan = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_issue").ToString(),
                        Quantity = quantity
                    };
                    var date = DataSetUtils.GetCellValue(data, 2, 0, "attorney_doc_issue_date");
                    if (!date.IsNullOrDBNullOrEmpty()) attorneyDoc.Date = date.To<System.DateTime>();
                }

                var agent = new tAgent
                {
                    FIO = fio,
                    Document = document,
                    Phone = DataSetUtils.GetCellValue(data, 2, 0, "ag_phone").ToString(),
                    AgentKind = DataSetUtils.GetCellValue(data, 2, 0, "ag_type").ToString().GetEnumValueByXmlEnumValue<dAgentKind>(),
                    AttorneyDocument = attorneyDoc
                };
                var snils = DataSetUtils.GetCellValue(data, 2, 0, "ag_snils");
                // SNILS is optional and set only when the cell holds a value; unlike the FMS
                // parameters it is sent without removing separators.
                if (!snils.IsNullOrDBNullOrEmpty()) agent.Snils = snils.ToString();

                return agent;
            }

            /// <summary>
            /// Returns a single applied document with fixed code, name and number, one copy of one
            /// sheet, and dated at the moment the request is built.
            /// </summary>
            private static List<tApplied_Document> GetAppliedDocuments()
            {
                var quantityAttribute = new tQuantityAttribute
                {
                    Quantity = "1",
                    QuantitySheet = "1"
                };
                var quantity = new tQuantity
                {
                    ItemElementName = tQuantityItemChoiceType3.QuantitySheet,
                    Item = quantityAttribute
                };
                var appliedDocument = new tApplied_Document
                {
                    CodeDocument = dAllDocuments.Item74,
                    Name = "Запрос о предоставлении сведений, внесенных в государственный кадастр недвижимости",
                    Number = "26-0-1-21/4001/2011-162",
                    Date = System.DateTime.Now,
                    Quantity = quantity
                };
                var appliedDocuments = new List<tApplied_Document>
                {
                    appliedDocument
                };
                return appliedDocuments;
            }

            private static MunicipalService GetMunicipalService(Smev2Data smev2Data)
            {
                var municipalService = new MunicipalService();
                var serviceNastr = RosreestrAdapter.GetRosreestrServiceNastr(smev2Data);
                // The service element is created only when both the code and the name are
                // configured; otherwise MunicipalService is returned without one.
                if (!string.IsNullOrEmpty(serviceNastr.ServiceCode) && !string.IsNullOrEmpty(serviceNastr.ServiceName))
                {
                    var service = new Service
                    {
                        CodeService = serviceNastr.ServiceCode,
                        NameService = serviceNastr.ServiceName
                    };
                    municipalService.Service = service;
                }
                // The normative act is set independently of the service, so it can appear even
                // when the service element is absent.
                if (!string.IsNullOrEmpty(serviceNastr.NormativeAct)) municipalService.NormativeAct = serviceNastr.NormativeAct;
                return municipalService;
            }
        }
    }
}
