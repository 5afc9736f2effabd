/*
 * Turns one flat JSON object into a report control object, choosing the class from the
 * "m_nastr_control" property. Writing is not supported. ReadJson first collects the object's
 * properties into an ordered dictionary, keeping the first value of each name. It then converts
 * named entries to ints, nullable ints, strings and bools, using defaults when an entry is absent
 * or empty. Finally it builds one of five control types from those values. CanConvert accepts
 * exactly those five types.
 */
namespace Newtonsoft.Json.Converters
{
    using System;
    using Allabex.Meta.DomainObjects.Report;
    using System.Collections.Specialized;
    using Allabex.Core.Exceptions;
    using System.Linq;
    using System.Collections.Generic;
    using web_core;

    /// <summary>
    /// Конвертер объекта ReportControl для библиотеки Newtonsoft.JSON
    /// </summary>
    public class ReportControlConverter : JsonConverter
    {
        /// <summary>
        /// Сериализует в JSON. Не работает.
        /// </summary>
        /// <param name="writer">Writes JSON.</param>
        /// <param name="value">Serializable value</param>
        /// <param name="serializer">Operating serializer</param>
        /// <exception cref="System.NotSupportedException">Not supported.</exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Any attempt to write one of the five control types through this converter throws, so
            // the converter can only be used for reading.
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Десериализует с JSON в объект ReportControl
        /// </summary>
        /// <param name="reader">Reads JSON</param>
        /// <param name="objectType">Operating object type</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">Operating serializer</param>
        /// <returns>Instance of object represented by JSON.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives no control; the reader stays on the null token.
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Passes over any tokens before the opening brace, such as a property name, so reading
            // can start from either position.
            while (reader.TokenType != JsonToken.StartObject)
                reader.Read();
            reader.Read();
            OrderedDictionary dictData = new OrderedDictionary();
            // Each pass takes a property name, then the single token after it as the value. For
            // example, {"Link":"5","Code":"a"} gives Link→"5" and Code→"a". The loop stops when
            // the read after a value lands on the closing brace.
            while (reader.TokenType != JsonToken.EndObject)
            {
                string strKey = reader.Value as string;
                reader.Read();
                var objValue = reader.Value;
                reader.Read();
                // A repeated property keeps its first value and drops later ones; a token with no
                // string name is skipped.
                if (strKey == null || dictData.Contains(strKey))
                    continue;
                dictData.Add(strKey, objValue);
            }
            // An absent key reads as null from OrderedDictionary. A string "5" and a JSON integer
            // 5 (read as long) both become 5 through Convert.ToInt32. A number beyond the int
            // range throws OverflowException.
            int iLink = (Utils.IsStringEmpty(dictData["Link"])) ? 0 : Convert.ToInt32(dictData["Link"]);
            int iLinkSave = Utils.IsStringEmpty(dictData["LinkSave"]) ? 0 : Convert.ToInt32(dictData["LinkSave"]);
            int iLinkForSave = Utils.IsStringEmpty(dictData["LinkForSave"]) ? 0 : Convert.ToInt32(dictData["LinkForSave"]);
            int iLinkState = (Utils.IsStringEmpty(dictData["LinkState"])) ? 0 : Convert.ToInt32(dictData["LinkState"]);
            int iLinkVariant = (Utils.IsStringEmpty(dictData["LinkVariant"])) ? 0 : Convert.ToInt32(dictData["LinkVariant"]);
            int iOrders = (Utils.IsStringEmpty(dictData["Orders"])) ? 0 : Convert.ToInt32(dictData["Orders"]);
            int iSelectedLink = (Utils.IsStringEmpty(dictData["SelectedLink"])) ? 0 : Convert.ToInt32(dictData["SelectedLink"]);
            int iSelectedUserSquery = (Utils.IsStringEmpty(dictData["SelectedUserSquery"])) ? 0 : Convert.ToInt32(dictData["SelectedUserSquery"]);
            // Unlike the ints above, an absent or empty value stays null here instead of becoming
            // 0. A number token 7 is parsed from its text "7".
            int? iUserId = (Utils.IsStringEmpty(dictData["UserID"])) ? (int?)null : int.Parse(dictData["UserID"].ToString());
            int? iUser = (Utils.IsStringEmpty(dictData["User"])) ? (int?)null : int.Parse(dictData["User"].ToString());

            // The "as string" cast gives null when the key is absent or the token is not a string,
            // so a numeric Code of 12 becomes null, not "12".
            string strControlType = dictData["m_nastr_control"] as string;
            string strCode = dictData["Code"] as string;
            string strName = dictData["Name"] as string;
            string strVariantName = dictData["VariantName"] as string;
            string strOwner = dictData["Owner"] as string;
            string strSource = dictData["Source"] as string;
            string strSelectedName = dictData["SelectedName"] as string;
            string strSelectedLinks = dictData["SelectedLinks"] as string;
            string strOldSelectedLinks = dictData["OldSelectedLinks"] as string;
            string strValue = dictData["Value"] as string;
            string strElements = dictData["Elements"] as string;
            string strDisablePosition = dictData["DisablePosition"] as string;
            // A flag is true only when present, non-empty and true by Convert.ToBoolean. A JSON
            // true or the text "True" gives true; a number gives true when it is not 0.
            bool bIsChanged = (!(Utils.IsStringEmpty(dictData["IsChanged"])) && Convert.ToBoolean(dictData["IsChanged"]));
            bool bIsBase = (!(Utils.IsStringEmpty(dictData["IsBase"])) && Convert.ToBoolean(dictData["IsBase"]));
            bool bIsSystem = (!(Utils.IsStringEmpty(dictData["IsSystem"])) && Convert.ToBoolean(dictData["IsSystem"]));
            bool bExcluding = (!(Utils.IsStringEmpty(dictData["Excluding"])) && Convert.ToBoolean(dictData["Excluding"]));
            bool bOldExcluding = (!(Utils.IsStringEmpty(dictData["OldExcluding"])) && Convert.ToBoolean(dictData["OldExcluding"]));
            bool bCheck = (!(Utils.IsStringEmpty(dictData["Check"])) && Convert.ToBoolean(dictData["Check"]));
            bool bOldCheck = (!(Utils.IsStringEmpty(dictData["OldCheck"])) && Convert.ToBoolean(dictData["OldCheck"]));
            bool bSave = (!(Utils.IsStringEmpty(dictData["Save"])) && Convert.ToBoolean(dictData["Save"]));
            bool bEnabled = (!(Utils.IsStringEmpty(dictData["Enabled"])) && Convert.ToBoolean(dictData["Enabled"]));
            bool bIsSysControl = (!(Utils.IsStringEmpty(dictData["IsSysControl"])) && Convert.ToBoolean(dictData["IsSysControl"]));

            // A null or unknown control type falls to the default branch.
            switch (strControlType)
            {
                case "otbor":
                    return new ReportOtbor(iLink, bIsChanged, strSelectedLinks, strOldSelectedLinks, iSelectedUserSquery,
                        bExcluding, bOldExcluding, bCheck, bOldCheck, strCode, iOrders);
                case "tree":
                    return new ReportTree(iLink, iLinkState, strCode, strName, iOrders, iSelectedLink, strSelectedName,
                        iLinkForSave, strElements, iUserId, bIsSystem, bIsBase);
                case "group":
                    // A group takes only the seven values set here; the other parsed values are
                    // not used.
                    return new ReportsGroup() { Link = iLink, LinkState = iLinkState, Name = strName, Enabled = bEnabled, IsBase = bIsBase, IsSystem = bIsSystem, IsChanged = bIsChanged };
                default:
                    // The IsSysControl flag alone decides between a common control and a system
                    // control. Only the system control gets User and DisablePosition.
                    if (!bIsSysControl)
                        return new ReportCommonControl(iLink, strName, strCode, iOrders, strControlType, strSource, strValue, iSelectedLink, bSave, bEnabled, bIsChanged);
                    var res = new ReportSystemControls(iLink, strName, strCode, iOrders, strControlType, strSource, strValue,
                        iSelectedLink, bSave, bEnabled, bIsChanged, iUser);
                    // "1,3" gives [1, 3], and an empty value gives an empty list. Each
                    // comma-separated item must be an integer, or Convert.ToInt32 throws.
                    res.DisablePosition = (Utils.IsStringEmpty(strDisablePosition)) ? new List<int>() :
                        (System.Array.ConvertAll(strDisablePosition.Split(','), Convert.ToInt32)).ToList();
                    return res;
            }
        }

        /// <summary>
        /// Определяет, можно ли использовать этот JsonConverter для типа value.
        /// </summary>
        /// <param name="valueType">Type of the value.</param>
        /// <returns><c>true</c> if this instance can convert; otherwise, <c>false</c>.</returns>
        public override bool CanConvert(Type valueType)
        {
            // Types are compared exactly, so a subclass of these types is not handled by this
            // converter.
            return valueType == typeof(ReportCommonControl)
                || valueType == typeof(ReportSystemControls)
                || valueType == typeof(ReportOtbor)
                || valueType == typeof(ReportTree)
                || valueType == typeof(ReportsGroup);
        }
    }
}
