/*
 * Builds an FMS service request for information about an application and returns its payload as a
 * list of XML fragments. The request object takes its user, service code, version and parameters
 * from the resolver helpers, keyed by smev2Data.ObjCode. It is serialized to UTF-8 XML, checked
 * against the sxMessageTypes XSD, and reloaded as an XmlDocument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Allabex.SMU.DomainModels.Utils;
using Allabex.SMU.Utils.Extensions;
using Allabex.SMU.XML.Data.XML.FMS.WSFMS.sxMessageTypes;
using Allabex.SMU.XML.Serialization;

// ReSharper disable once CheckNamespace
namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public static partial class FmsAdapter
        {
            /// <summary>
            /// Получение данных для отправки запроса на сервис получения информации об обращении
            /// </summary>
            public static List<string> SendRequestGetAppData(Smev2Data smev2Data)
            {
                serviceRequestMessageType requestMessageType = new serviceRequestMessageType
                {
                    User = GetUser(smev2Data.Data), // Информация о пользователе
                    ServiceCode = GetFmsServiceCode.Resolve(smev2Data.ObjCode, smev2Data),
                    VersionCode = GetFmsServiceVersion.Resolve(smev2Data.ObjCode),
                    Parameters = GetFmsParameters.Resolve(smev2Data.ObjCode, smev2Data)
                };

                // Сериализация
                const string xsdSchemaPath = @"file://Allabex.SMU.XML.Data/Resources/XSD/FMS/WSFMS/sxMessageTypes.xsd";
                string xmlString = Serializer.SerializeToXmlString(requestMessageType, Encoding.UTF8);
                // Validation runs on the serialized string before it is parsed, so the XSD check
                // sees exactly the text that gets split below.
                XmlValidator.CheckXmlString(xmlString, xsdSchemaPath);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadString(xmlString, Encoding.UTF8);

                if (xmlDoc.DocumentElement == null)
                {
                    // A missing root is reported through smev2Data.Errors, and the caller gets
                    // null instead of a list.
                    smev2Data.Errors.Add("Не найден корневой элемент документа.");
                    return null;
                }

                // Each direct child of the root becomes one string holding its own outer XML, so
                // the root wrapper element itself is not returned.
                List<string> messageData = xmlDoc.DocumentElement.ChildNodes
                    .Cast<XmlNode>()
                    .Select(node => node.OuterXml)
                    .ToList();

                return messageData;
            }
        }
    }
}
