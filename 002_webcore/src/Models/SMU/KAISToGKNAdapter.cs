/*
 * Produces a KAISToGKN XML file from a SmevData's DataSet. BuildXmlDocument picks the format
 * version from K2GVer and builds the document. Unless errors are then present, it saves the
 * document, validates it against the matching XSD, and on failure deletes the file and copies the
 * messages into data.Errors. The version 3 builder assembles a title, a declarant (governance body
 * plus an optional agent), a document section and one object per row of table 1. What each object
 * holds depends on that row's PropType. Some content problems are added to the shared errors list
 * and return null, while unsupported property types throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Allabex.Core.EOD.Models.DocumentErrors;
using Allabex.SMU.DomainModels.Utils;
using Allabex.SMU.DomainObjects.Smev;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.Utils.Utils;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.DocumentInfo.AttachmentInfo_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.DocumentInfo.DocumentInfo_v3_1_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Governance.Governance_v3_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Inpp;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Person.Person_v3_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Sender.Sender_v2_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.ComplexTypes.Zone_v2_1_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.AllDocuments.AllDocuments_v2_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.GovernanceCode_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Commons.Directories.Realty.Realty_v1_0_1;
using Allabex.SMU.XML.Data.XML.Rosreestr.Incoming.KAISToGKN_v3_0_8;
using Allabex.SMU.XML.Extensions;
using Allabex.SMU.XML.Serialization;
using Utils = Allabex.SMU.Utils.Utils;

namespace web_core.Models.SMU
{
	public static partial class Smev
	{
		public static partial class KaisToGknAdapter
		{
			#region Общее

			/// <summary>
			/// Callers read the outcome from data.Errors: either a schema-valid file exists at
			/// xmlFileName, or messages explain why none does.
			/// </summary>
			public static void BuildXmlDocument(SmevData data, Guid guid, string xmlFileName)
			{
				int k2GVer = Utils.DataSetUtils.GetCellValue(data.Data, 0, 0, "K2GVer").To<int>();
				System.Xml.XmlDocument xmlDocument;
				string xsdScheme;

				// For example, K2GVer 3 selects the v3 builder and the v3.0.8 schema, 5 selects
				// v5. Any other value, including an empty cell converted to 0, records an error
				// and returns before anything is written.
				switch (k2GVer)
				{
					case 3:
						xmlDocument = GetKAISToGKN3(data.Data, guid.ToString(), data.ImagesData, data.Errors);
						xsdScheme = @"file://Allabex.SMU.XML.Data/Resources/XSD/Rosreestr/KAISToGKN_v3._0._8/KAISToGKN/KAISToGKN_v03.xsd";
						break;
					case 5:
						xmlDocument = GetKAISToGKN5(data.Data, guid.ToString(), data.ImagesData, data.Errors);
						xsdScheme = @"file://Allabex.SMU.XML.Data/Resources/XSD/Rosreestr/KAISToGKN_v5._0._4/KAISToGKN/KAISToGKN_v05.xsd";
						break;
					default:
						data.Errors.Add("Не указана или некорректная версия сведений.");
						return;
				}

				// The builders append to data.Errors, so a problem found while building stops here
				// with no file saved.
				if (data.HasErrors)
					return;

				// Validation works on a file path, so the document has to be saved before
				// XmlValidator can check it.
				xmlDocument.Save(xmlFileName);
				List<IEodError> validationErrors = XmlValidator.VerifyFile(xmlFileName, new[] {xsdScheme});

				if (validationErrors.Count == 0)
					return;

				// A file that fails the schema is removed, so xmlFileName never keeps an invalid
				// document; only the error texts are kept.
				File.Delete(xmlFileName);
				data.Errors.AddRange(validationErrors.Select(error => error.Text));
			}
			#endregion

			#region Версия 3

			/// <summary>
			/// Initializer properties are evaluated in the order written, so errors from
			/// GetDocument3 are added before those from GetObjects3. The finished object is
			/// serialized with its own Namespaces.
			/// </summary>
			private static System.Xml.XmlDocument GetKAISToGKN3(DataSet data, string guid, IEnumerable<ImageData> imagesData, List<string> errors)
			{
				KAISToGKN xmlDocument = new KAISToGKN
				{
					GUID = guid,
					VersionSoftware = "21.1.0.20",
					Title = GetTitle3(data),
					Declarant = GetDeclarant3(data),
					Document = GetDocument3(data, imagesData, errors),
					Objects = GetObjects3(data, errors)
				};

				System.Xml.XmlDocument result = Serializer.SerializeToXmlDocument(xmlDocument, xmlDocument.Namespaces);
				return result;
			}

			private static tSender GetDeclarant3(DataSet data)
			{
				tSender sender = new tSender
				{
					Item = GetGovernance3(data)
				};

				// The agent is added only when ExistAgent converts to exactly 1; any other value
				// leaves Agent unset.
				int existAgent = Utils.DataSetUtils.GetCellValue(data, 0, 0, "ExistAgent").To<int>();
				if (existAgent == 1)
					sender.Agent = GetAgent3(data);

				return sender;
			}

			/// <summary>
			/// Surname, first name and the identity document are required and read directly.
			/// Patronymic, email, phone, SNILS and position are copied only when their cells hold
			/// values.
			/// </summary>
			private static tSenderAgent GetAgent3(DataSet data)
			{
				tSenderAgent senderAgent = new tSenderAgent
				{
					FamilyName = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentFm").ToString(),
					FirstName = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentIm").ToString(),
					Document = GetAgentDocument3(data)
				};

				// Опциональные поля.
				object val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentOt");
				if (!val.IsNullOrDBNullOrEmpty())
					senderAgent.Patronymic = val.ToString();

				val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentEmail");
				if (!val.IsNullOrDBNullOrEmpty())
					senderAgent.Email = val.ToString();

				val  = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentPhone");
				if (!val.IsNullOrDBNullOrEmpty())
					senderAgent.Telephone = val.ToString();

				val  = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentSsn");
				if (!val.IsNullOrDBNullOrEmpty())
					senderAgent.SNILS = val.ToString();

				val  = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentPost");
				if (!val.IsNullOrDBNullOrEmpty())
					senderAgent.Appointment = val.ToString();

				return senderAgent;
			}
			/// <summary>
			/// AgentDocKind text is mapped to a dAllDocuments member by its XmlEnum value; the date
			/// goes through To&lt;DateTime&gt;, and only the series is optional.
			/// </summary>
			private static tIdentityPersonDocument GetAgentDocument3(DataSet data)
			{
				tIdentityPersonDocument agentDocument = new tIdentityPersonDocument
				{
					CodeDocument = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocKind").ToString().GetEnumValueByXmlEnumValue<dAllDocuments>(),
					Name = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocName").ToString(),
					Number = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocNum").ToString(),
					Date = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocIssueDate").To<DateTime>(),
					IssueOrgan = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocWhom").ToString()
				};

				// Опциональные поля.
				object val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "AgentDocSer");
				if (!val.IsNullOrDBNullOrEmpty())
					agentDocument.Series = val.ToString();

				return agentDocument;
			}
			/// <summary>
			/// The governance code is fixed. A non-empty DeclarantAdr is parsed into a structured
			/// location by GetAddressInpFull3, and email and phone are optional.
			/// </summary>
			private static tGovernance GetGovernance3(DataSet data)
			{
				tGovernance governance = new tGovernance
				{
					GovernanceCode = dGovernanceCode.Item4,
					Name = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarantName").ToString()
				};

				// Опциональные поля.
				object val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarantAdr");
				if (!val.IsNullOrDBNullOrEmpty())
					governance.Location = GetAddressInpFull3(val.ToString());

				val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarentEmail");
				if (!val.IsNullOrDBNullOrEmpty())
					governance.Email = val.ToString();

				val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DeclarentPhone");
				if (!val.IsNullOrDBNullOrEmpty())
					governance.Telephone = val.ToString();

				return governance;
			}

			/// <summary>
			/// The document code and title text are fixed; the number, date and issuing body come
			/// from table 0, and the description is optional.
			/// </summary>
			private static tDocumentTitle GetTitle3(DataSet data)
			{
				tDocumentTitle title = new tDocumentTitle
				{
					CodeDocument = dAllDocuments.Item44,
					Name = "Заявление о внесении в государственный кадастр недвижимости сведений о ранее учтённом объекте недвижимости",
					Number = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DocNum").ToString(),
					Date = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DocDate").To<DateTime>(),
					IssueOrgan = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DocIssueOrgan").ToString()
				};

				// Опциональные поля.
				object val = Utils.DataSetUtils.GetCellValue(data, 0, 0, "DocDesc");
				if (!val.IsNullOrDBNullOrEmpty())
					title.Desc = val.ToString();

				return title;
			}

			/// <summary>
			/// Each row of table 1 becomes one object, in row order, and all rows share the same
			/// errors list, so messages from every row accumulate.
			/// </summary>
			private static List<KAISToGKNObject> GetObjects3(DataSet data, List<string> errors)
			{
				return data.Tables[1].Rows.Cast<DataRow>().Select(row => GetObject3(row, errors)).ToList();
			}

			private static KAISToGKNObject GetObject3(DataRow objectRow, List<string> errors)
			{
				string cadastralNumber = objectRow["CadastrNum"].ToString();
				object item = GetObject3Item(objectRow, errors);

				KAISToGKNObject changeObject = new KAISToGKNObject
				{
					CadastralNumber = cadastralNumber,
					Item = item
				};

				return changeObject;
			}

			/// <summary>
			/// PropType 1 to 4 select a builder. Values 5 and 6 throw because version 3 does not
			/// support them, and any other value throws with the value in the message.
			/// </summary>
			private static object GetObject3Item(DataRow objectRow, List<string> errors)
			{
				int propType = objectRow["PropType"].To<int>();
				switch (propType)
				{
					case 1:
						return GetUtilization3(objectRow, errors);
					case 2:
						return GetLocation3(objectRow, errors);
					case 3:
						return GetCulturalHeritage3(objectRow, errors);
					case 4:
						return GetFlatAssignation3(objectRow, errors);
					case 5:
					case 6:
						throw new Exception("В формате сведений версии 3 характеристики \"Категория земель\", \"Отметка о наёмном доме\" не предусмотрены.");
					default:
						throw new Exception($"PropType: {propType}");
				}
			}

			/// <summary>
			/// Returns null after recording an error when the row is not the land-plot type code or
			/// has no permitted use; GetObject3 still stores that null as the object's Item.
			/// </summary>
			private static Utilization GetUtilization3(DataRow objectRow, List<string> errors)
			{
				// Экономический вид объекта (код).
				string typeCode = objectRow["ObjectType"].ToString();
				if ((@"002001001000") != typeCode)
				{
					errors.Add("Вид разрешённого использования можно установить только у земельного участка.");
					return null;
				}

				// Вид разрешённого использования.
				string permittedUse = objectRow["LandUsage"].ToString();
				// A DBNull cell turns into an empty string through ToString, so this check also
				// catches a missing LandUsage value.
				if (permittedUse.IsNullOrDBNullOrEmpty())
				{
					string cadNum = objectRow["CadastrNum"].ToString();
					errors.Add($"У земельного участка с кадастровым номером \"{cadNum}\" не указан вид разрешённого использования.");
					return null;
				}


				// The type code is mapped to a dRealty member by its XmlEnum value.
				Utilization utilization = new Utilization
				{
					ObjKind = typeCode.GetEnumValueByXmlEnumValue<dRealty>(),
					PermittedUse = permittedUse
				};

				return utilization;
			}
			#endregion
		}
	}
}
