/*
 * Resolves SMEV revision strings from object codes and builds outgoing SMEV requests for Rosreestr
 * EGRP and FNS INN lookups from DataSets loaded for a document. BaseSmevAdapter fills a
 * BaseSmevData's Data through GetEditOutcome and records failures in the instance's Protocol.
 * EgrpAdapter then turns that DataSet, mostly row 0 of table 2, plus organisation settings into a
 * RequestGRP object tree. The FNS methods read table 0 (and table 1 for groups) and return
 * serialized XML, with only the group variant checked against its XSD before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Xml.Serialization;
using CacheManager.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Exceptions;
using Allabex.Core.Identifiers;
using Allabex.DXCellConvert;
using Allabex.Meta.Service.Abstract;
using Allabex.SMU.Data;
using Allabex.SMU.Data.Core.SQL.Logic;
using Allabex.SMU.DomainModels.Models;
using Allabex.SMU.DomainModels.Utils;
using Allabex.SMU.UploadService.Client;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.FNS.FNSInnCommons_v4_0_0;
using Allabex.SMU.XML.Data.XML.FNS.FNSInnGroup_v4_0_1;
using Allabex.SMU.XML.Data.XML.FNS.FNSInnSingular_v4_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.AgentKind;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.AllDocuments;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.DeclarantKind;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.GovernanceCode;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.IdentityPersonDocument;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RAllComplexType;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RCommonComplexType;
using Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.SubSchemas.RequestedData;
using Allabex.SMU.XML.Extensions;
using Allabex.SMU.XML.Serialization;
using Allabex.SMU.XML.Utils;
using Allabex.SMU.XML.XML;
using Allabex.Webservice.Client.DebugInfo;
using web_core.Controllers;
using STDRequestGRP = Allabex.SMU.XML.Data.XML.Rosreestr.RRTRUslugi.RequestGRP.STDRequestGRP;

namespace web_core.Models.SMU
{
  public static partial class Smev
  {
    /// <summary>
    /// Matching is case-insensitive because the code is lowercased first, so a null code throws
    /// before any case is tried. Codes not listed throw. Several codes accepted here, such as
    /// "msupfrssn", "msupfrbap" and "msumonumentlicence", are absent from ListSmevVersion and would
    /// throw there.
    /// </summary>
    public static string Smev2Version(string code)
    {
      switch (code.ToLower())
      {
        case "msufnsinngr":
        case "msufnsinnfl":
          return "rev111111";
        case "msuegrpsubhistdoc":
        case "egrpsprpravdoc":
        case "egrpobjperdoc":
        case "msuegrpobjdos":
        case "gknkpt":
        case "gknkszuks":
        case "gknkv":
        case "msugknzukp":
          return "rev111111";
        case "fmsgetadr":
        case "fmscheckadr":
          return "rev111111";
        case "msuusrextract":
          return "rev111111";
        case "fnsgetdebts":
          return "rev120315";
        case "msupfrssn":
          return "rev120315";
        case "msupfrbap":
          return "rev120315";
        case "msumonumentlicence":
          return "rev120315";
        default:
          throw new Exception("Неопределённый код объекта " +  code + ".");
      }
    }

    /// <summary>
    /// Same lookup as Smev2Version but with a narrower code set: it accepts "msufnsndfl" instead of
    /// "msufnsinnfl" and has no PFR or monument-licence entries, so those codes reach the default
    /// and throw.
    /// </summary>
    private static string ListSmevVersion(string code)
    {
      switch (code.ToLower())
      {
        case "msufnsinngr":
        case "msufnsndfl":
          return "rev111111";
        case "msuegrpsubhistdoc":
        case "egrpsprpravdoc":
        case "egrpobjperdoc":
        case "msuegrpobjdos":
        case "gknkpt":
        case "gknkszuks":
        case "gknkv":
        case "msugknzukp":
          return "rev111111";
        case "fmsgetadr":
        case "fmscheckadr":
          return "rev111111";
        case "msuusrextract":
          return "rev111111";
        case "fnsgetdebts":
          return "rev120315";
        default:
          throw new Exception("Неопределённый код объекта " +  code + ".");
      }
    }

    public static class BaseSmevAdapter
    {
      /// <summary>
      /// Replaces smevData.Data with a freshly loaded DataSet. ObjCode and Link must already be
      /// set, since they select what GetEditOutcome loads.
      /// </summary>
      public static async Task GetEditOutcomeData(DocumentController documentController, BaseSmevData smevData)
      {
        smevData.Data = await GetEditOutcomeData(documentController, smevData.ObjCode, smevData.Link);
      }
      
      /// <summary>
      /// A new GetEditOutcome is built per call, so no loader state carries over between requests.
      /// </summary>
      private static async Task<DataSet> GetEditOutcomeData(DocumentController documentController, string objCode, string link)
      {
        var getEditOutcome = new Smev.GetEditOutcome(documentController, objCode);
        return await getEditOutcome.GetData(link);
      }

      /// <summary>
      /// The caught exception becomes the inner exception of one carrying the caller's message, so
      /// the formatted text shows both the context and the original cause. The text lands in the
      /// Protocol shared through Errors.
      /// </summary>
      public static void AddErrorException(BaseSmevData smevData, string message, Exception e)
      {
        var aggException = new Exception(message, e);
        var errStr = ExceptionUtils.FormatExceptionDetails(aggException);
        smevData.Errors.Add(errStr);
      }
    }

    /// <summary>
    /// Carries one SMEV request's inputs, loaded data, certificate and error protocol between the
    /// adapter methods. Subclasses such as Smev2Data are what the EGRP builders receive.
    /// </summary>
    public abstract class BaseSmevData
    {
      public DataSource DataSource { get; set; }
      public string ObjCode { get; set; }
      public string Link { get; set; }
      /// <summary>
      /// Recomputed on every read, so Link must hold text convertible to int whenever this is used.
      /// </summary>
      public int LinkInt => Link.To<int>();
      public DataSet Data { get; set; }
      /// <summary>
      /// Status and Num read row 0 of table 0 and yield null while Data has not been loaded yet.
      /// </summary>
      public string Status => Data?.GetCellValue(0, 0, "status").To<string>();
      public string Num => Data?.GetCellValue(0, 0, "num").To<string>();
      public System.Security.Cryptography.X509Certificates.X509Certificate2 PersonalCertificate { get; set; }
      public List<string> Errors => Protocol.Errors;
      public bool HasErrors => Protocol.HasErrors;
      /// <summary>
      /// Created once per instance and never replaced, so Errors and HasErrors always refer to this
      /// same protocol.
      /// </summary>
      public Protocol Protocol { get; } = new Protocol();
    }

    #region EgrpAdapter
    public static partial class EgrpAdapter
    {
      /// <summary>
      /// The caller supplies the GUID written into the document part, which lets it match the
      /// request to a GUID it keeps; the request body comes from smev2Data alone.
      /// </summary>
      public static STDRequestGRP.RequestGRP GetRequestGRP(Smev.Smev2Data smev2Data, Guid guid)
      {
        var tRequestGRP = new STDRequestGRP.RequestGRP
        {
          Request = GetRequest(smev2Data),
          Document = GetDocument(guid)
        };
            
        return tRequestGRP;
      }

      private static eDocument GetDocument(Guid guid)
      {
        var eDocument = new eDocument
        {
          GUID = guid.ToString()
        };
        return eDocument;
      }

      private static STDRequestGRP.Request GetRequest(Smev.Smev2Data smev2Data)
      {
        // Each part is built by a separate helper. RequiredData is chosen by GetRequiredData
        // according to ObjCode, so the requested-data section varies by object code while the
        // other parts stay common.
        var tRequest = new STDRequestGRP.Request
        {
          Payment = GetPayment(),
          Delivery = RosreestrAdapter.GetDelivery(),
          Declarant = GetDeclarant(smev2Data),
          MunicipalService = GetMunicipalService(smev2Data),
          RequiredData = GetRequiredData.Resolve(smev2Data.ObjCode, smev2Data),
          AppliedDocuments = GetAppliedDocuments()
        };
        return tRequest;
      }

      private static Payment GetPayment()
      {
        var toReturn = new Payment
        {
          Item = true
        };
        return toReturn;
      }

      /// <summary>
      /// Always returns exactly one applied document with a fixed code, an empty number and a fixed
      /// date; nothing from the data set affects it.
      /// </summary>
      private static List<tApplied_Document> GetAppliedDocuments()
      {
        var appliedDocuments = new List<tApplied_Document>
        {
          new tApplied_Document
          {
            CodeDocument = dAllDocuments.Item62,
            Number = "",
            Date = DateTime.Parse("2013-01-01+04:00"),
            Quantity = new tQuantity
            {
              ItemElementName = tQuantityItemChoiceType3.Quantity,
              Item = new tQuantityAttribute
              {
                Quantity = "1",
                QuantitySheet = "1"
              }
            }
          }
        };
        return appliedDocuments;
      }

      private static tDeclarant GetDeclarant(Smev.Smev2Data smev2Data)
      {
        var orgSettings = SimpleModelProvider.ResolveModel<SmuSettingsModel>(smev2Data.DataSource);
        // The async settings lookup is blocked on synchronously here, since the surrounding
        // builder chain is synchronous.
        var declarantCertType = orgSettings.GetValueAsync(smev2Data.DataSource, smev2Data.ObjCode, "NASTR_DECLARANT_CERT_TYPE").GetAwaiter().GetResult();
        // Only an exact match of that setting text selects Item20; any other value, including an
        // unset one, falls through to Item21.
        var declarantKind = declarantCertType == "Орган гос.власти субъектов РФ" ? dDeclarantKind.Item20 : dDeclarantKind.Item21;
        var toReturn = new tDeclarant
        {
          Item = GetGovernance(smev2Data.Data),
          DeclarantKind = declarantKind,
          Signatured = true
        };
        return toReturn;
      }

      /// <summary>
      /// Organisation name, email and phone come from row 0 of table 2, the same row GetAgent
      /// reads.
      /// </summary>
      private static Governance GetGovernance(DataSet data)
      {
        var toReturn = new Governance
        {
          Name = data.GetCellValue(2, 0, "sbj_name").ToString(),
          GovernanceCode = dGovernance_Code._02,
          Email = data.GetCellValue(2, 0, "sbj_email").ToString(),
          Phone = data.GetCellValue(2, 0, "sbj_phone").ToString(),
          Agent = GetAgent(data)
        };
        return toReturn;
      }

      /// <summary>
      /// Builds the representative from row 0 of table 2. Optional values (issue date, SNILS,
      /// power-of-attorney) are assigned only when the cell is non-empty, so their elements are
      /// left unset rather than filled with blanks.
      /// </summary>
      private static tAgent GetAgent(DataSet data)
      {
        var personFio = new tFIO
        {
          Surname = data.GetCellValue(2, 0, "ag_fm").ToString(),
          First = data.GetCellValue(2, 0, "ag_im").ToString(),
          Patronymic = data.GetCellValue(2, 0, "ag_ot").ToString()
        };
        var identityPersonDocument = new pIdentityPersonDocument_v1
        {
          CodeDocument = EnumExtensions.GetEnumValueByXmlEnumValue<dIdentityPersonDocument>(data.GetCellValue(2, 0, "ag_doc_kind").ToString()),
          Series = data.GetCellValue(2, 0, "ag_doc_s").ToString(),
          Number = data.GetCellValue(2, 0, "ag_doc_n").ToString(),
          IssueOrgan = data.GetCellValue(2, 0, "ag_doc_issue").ToString()
        };
        
        var issueDate = data.GetCellValue(2, 0, "ag_doc_issue_date");
        if(!issueDate.IsNullOrDBNullOrEmpty())
          identityPersonDocument.Date = issueDate.To<DateTime>();
        
        tApplied_Document tAppliedDocument = null;
        var attorneyDocKind = data.GetCellValue(2, 0, "attorney_doc_kind");
        var attorneyDocNum = data.GetCellValue(2, 0, "attorney_doc_n");
        // A power-of-attorney is attached only when both its kind and number are present; with
        // either missing, AttorneyDocument stays null even if series or issuer are filled.
        if (!attorneyDocKind.IsNullOrDBNullOrEmpty() && !attorneyDocNum.IsNullOrDBNullOrEmpty())
        {
          tAppliedDocument = new tApplied_Document
          {
            CodeDocument = EnumExtensions.GetEnumValueByXmlEnumValue<dAllDocuments>(attorneyDocKind.ToString()),
            Series = data.GetCellValue(2, 0, "attorney_doc_s").ToString(),
            Number = attorneyDocNum.ToString(),
            IssueOrgan = data.GetCellValue(2, 0, "attorney_doc_issue").ToString(),
            Quantity = new tQuantity
            {
              ItemElementName = tQuantityItemChoiceType3.Quantity,
              Item = new tQuantityAttribute
              {
                Quantity = "1",
                QuantitySheet = "1"
              }
            }
          };
          var docDate = data.GetCellValue(2, 0, "attorney_doc_issue_date");
          if(!docDate.IsNullOrDBNullOrEmpty())
            tAppliedDocument.Date = docDate.To<DateTime>();
        }

        var toReturn = new tAgent
        {
          FIO = personFio,
          Document = identityPersonDocument,
          Phone = data.GetCellValue(2, 0, "ag_phone").ToString(),
          AgentKind = EnumExtensions.GetEnumValueByXmlEnumValue<dAgentKind>(data.GetCellValue(2, 0, "ag_type").ToString()),
          AttorneyDocument = tAppliedDocument
        };

        var snils = data.GetCellValue(2, 0, "ag_snils");
        if (!snils.IsNullOrDBNullOrEmpty())
          toReturn.Snils = snils.ToString();
        
        return toReturn;
      }

      /// <summary>
      /// Settings take priority: a Service element is used only when both code and name are
      /// configured there. Otherwise the item falls back to the BaseRequest text from row 0 of
      /// table 0, and stays empty if that is blank too. NormativeAct is set independently of which
      /// branch ran.
      /// </summary>
      private static STDRequestGRP.MunicipalService GetMunicipalService(Smev.Smev2Data smev2Data)
      {
        var serviceNastr = RosreestrAdapter.GetRosreestrServiceNastr(smev2Data);
        var toReturn = new STDRequestGRP.MunicipalService();
        if (!string.IsNullOrEmpty(serviceNastr.ServiceCode) && !string.IsNullOrEmpty(serviceNastr.ServiceName))
        {
          var service = new STDRequestGRP.Service
          {
            CodeService = serviceNastr.ServiceCode,
            NameService = serviceNastr.ServiceName
          };
          toReturn.Item = service;
        }
        else
        {
          var codeAndName = smev2Data.Data.GetCellValue(0, 0, "BaseRequest");
          if (!codeAndName.IsNullOrDBNullOrEmpty())
            toReturn.Item = codeAndName.ToString();
        }
        if (!string.IsNullOrEmpty(serviceNastr.NormativeAct))
          toReturn.NormativeAct = serviceNastr.NormativeAct;

        return toReturn;
      }
    }
    #endregion

#region Fns

    /// <summary>
    /// Builds one FNS INN query from row 0 of table 0: organisation details plus one person. Series
    /// and number are joined with a single space, e.g. docSer "4501" and docNum "123456" give "4501
    /// 123456"; a blank series leaves a leading space. Birthdate is required and converted
    /// unconditionally, while patronymic, issue date, issuer, issuer code and birthplace are
    /// optional. A new GUID is generated as the request id on each call, so two calls with the same
    /// data give different ids. Unlike the group variant, the XML is not schema-checked here.
    /// </summary>
    public static string GetFnsInnSingularRequest(DataSet comeData)
    {
      var СведЮЛ = new Allabex.SMU.XML.Data.XML.FNS.FNSInnSingular_v4_0_1.СведЮЛ
      {
        НаимОрг = comeData.GetCellValue(0, 0, "ulName").ToString(),
        ОГРН = comeData.GetCellValue(0, 0, "ulOgrn").ToString(),
        ИННЮЛ = comeData.GetCellValue(0, 0, "ulInn").ToString()
      };

      var ФИО = new ФИОТип
      {
        Фамилия = comeData.GetCellValue(0, 0, "fm").ToString(),
        Имя = comeData.GetCellValue(0, 0, "im").ToString()
      };

      var middleName = comeData.GetCellValue(0, 0, "ot");
      if (!middleName.IsNullOrDBNullOrEmpty())
        ФИО.Отчество = middleName.ToString();

      var УдЛичнФЛ = new УдЛичнФЛТип
      {
        КодВидДок = comeData.GetCellValue(0, 0, "docType").ToString(),
        СерНомДок = $"{comeData.GetCellValue(0, 0, "docSer")} {comeData.GetCellValue(0, 0, "docNum")}"
      };

      var docDate = comeData.GetCellValue(0, 0, "docDate");
      if (!docDate.IsNullOrDBNullOrEmpty())
        УдЛичнФЛ.ДатаДок = docDate.To<DateTime>();

      var docWhom = comeData.GetCellValue(0, 0, "docWhom");
      if (!docWhom.IsNullOrDBNullOrEmpty())
        УдЛичнФЛ.ВыдДок = docWhom.ToString();

      var docWhomCode = comeData.GetCellValue(0, 0, "docWhomCode");
      if (!docWhomCode.IsNullOrDBNullOrEmpty())
        УдЛичнФЛ.КодВыдДок = docWhomCode.ToString();

      var СведФЛ = new СведФЛТип
      {
        ДатаРожд = comeData.GetCellValue(0, 0, "birthdate").To<DateTime>(),
        ФИО = ФИО,
        УдЛичнФЛ = УдЛичнФЛ
      };

      var birthplace = comeData.GetCellValue(0, 0, "birthplace");
      if (!birthplace.IsNullOrDBNullOrEmpty())
        СведФЛ.МестоРожд = birthplace.ToString();

      var FNSINNSingularRequest = new FNSINNSingularRequest
      {
        ИдЗапрос = Guid.NewGuid().ToString(),
        СведЮЛ = СведЮЛ,
        СведФЛ = СведФЛ
      };
      return FNSINNSingularRequest.ToXmlString();
    }

    /// <summary>
    /// Builds a batch FNS INN query: organisation details from row 0 of table 0 and one person
    /// entry per row of table 1. Column names differ from the singular request (docTypeCode,
    /// docIssuer, docIssuerCode, bithdate), so the two methods need differently shaped data sets.
    /// An empty table 1 yields a request with an empty person list.
    /// </summary>
    public static string GetFnsInnGroupRequest(DataSet comeData)
    {
      var СведЮЛ = new Allabex.SMU.XML.Data.XML.FNS.FNSInnGroup_v4_0_1.СведЮЛ
      {
        НаимОрг = comeData.GetCellValue(0, 0, "ulName").ToString(),
        OGRNCompany = comeData.GetCellValue(0, 0, "ulOgrn").ToString(),
        ИННЮЛ = comeData.GetCellValue(0, 0, "ulInn").ToString()
      };

      var FNSINNGroupRequest = new FNSINNGroupRequest
      {
        СведЮЛ = СведЮЛ,
        СведФЛГруп = new List<СведФЛГруп>(comeData.Tables[1].Rows.Count)
      };

      foreach (DataRow row in comeData.Tables[1].Rows)
      {
        var ФИО = new ФИОТип
        {
          Фамилия = row["fm"].ToString(),
          Имя = row["im"].ToString()
        };

        if (!row["ot"].IsNullOrDBNullOrEmpty())
          ФИО.Отчество = row["ot"].ToString();

        var УдЛичнФЛ = new УдЛичнФЛТип
        {
          КодВидДок = row["docTypeCode"].ToString(),
          СерНомДок = $"{row["docSer"]} {row["docNum"]}"
        };

        if (!row["docIssuer"].IsNullOrDBNullOrEmpty())
          УдЛичнФЛ.ВыдДок = row["docIssuer"].ToString();

        if (!row["docIssuerCode"].IsNullOrDBNullOrEmpty())
          УдЛичнФЛ.КодВыдДок = row["docIssuerCode"].ToString();
        
        if (!row["docDate"].IsNullOrDBNullOrEmpty())
          УдЛичнФЛ.ДатаДок = row["docDate"].To<DateTime>();

        var СведФЛ = new СведФЛТип
        {
          ДатаРожд = row["bithdate"].To<DateTime>(),
          ФИО = ФИО,
          УдЛичнФЛ = УдЛичнФЛ
        };

        if (!row["birthplace"].IsNullOrDBNullOrEmpty())
          СведФЛ.МестоРожд = row["birthplace"].ToString();

        var СведФЛГруп = new СведФЛГруп
        {
          ИдЗапрос = row["reqId"].ToString(),
          СведФЛ = СведФЛ
        };

        FNSINNGroupRequest.СведФЛГруп.Add(СведФЛГруп);
      }

      var xmlString = FNSINNGroupRequest.ToXmlString();
      // The serialized XML is checked against the group schema at this resource path before it is
      // handed back to the caller.
      XmlValidator.CheckXmlString(xmlString, "file://Allabex.SMU.XML.Data/Resources/XSD/FNS/FNSInnGroup_v4._0._1/fns-inn-group-ru-root.xsd");
      return xmlString;
    }

#endregion Fns
  }
}
