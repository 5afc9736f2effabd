/*
 * Serves form macros by name. A caller gives a macro name, and the controller looks it up in a
 * fixed in-memory table of XML function lists. It then passes the XML, the current user session
 * and the cancellation token to UtilsFunction.FunctionList and returns whatever that call
 * produces. The table is a static dictionary built once per process and shared by every instance
 * and request, and it holds a single entry. The stored macro is a Functions document of
 * DisableControlsByValues calls, some guarded by a Condition attribute that refers to a field by a
 * numeric prefix and a name, such as {2.owner_key}.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Context;

namespace web_core.Controllers
{
    /// <summary>
    /// The controller passes itself as the base's type argument. It adds one public operation and
    /// one private lookup table, and everything else comes from BaseController, including the
    /// UserSession property that GetMacro reads. To add a macro, add a key and its XML string to
    /// the table. The lookup in GetMacro then finds it by exact key with no other change to this
    /// class.
    /// </summary>
    public class SMUMacroInvocationController : BaseController<SMUMacroInvocationController>
    {
        /// <summary>
        /// Passes the logger and the session storage to the base constructor unchanged and keeps no
        /// fields of its own. Any state the actions depend on lives in the base class, so this
        /// constructor must keep forwarding both arguments.
        /// </summary>
        public SMUMacroInvocationController(ILogger<SMUMacroInvocationController> logger, IUserSessionStorage userSessionStorage) : base(logger, userSessionStorage)
        {
        }

        /// <summary>
        /// Resolves a macro by name and runs it through the shared function-list helper, in two
        /// steps. First the name becomes the raw XML text, and only that text, never the name
        /// itself, reaches FunctionList with the caller's session and token. For example, macroName
        /// "MsuEgrpSubHistDocLoad" yields the whole Functions document below, while any other
        /// string yields null. The return type is object, so the client gets whatever shape
        /// FunctionList produces. This method adds no wrapping or error handling, and exceptions
        /// from the lookup or the helper reach the caller.
        /// </summary>
        public async Task<object> GetMacro(string macroName, CancellationToken cancellationToken = default)
        {
            // The Boolean result of TryGetValue is discarded, so an unknown name is not rejected
            // here. On a miss the out variable gets the default for string, which is null, and
            // that null is passed on. Matching uses the dictionary's default comparer, which for
            // string keys is ordinal and case-sensitive, so "msuegrpsubhistdocload" misses.
            // Leading or trailing whitespace is not trimmed and also misses. A null macroName
            // behaves differently: Dictionary throws ArgumentNullException for a null key, so
            // FunctionList is never called.
            Macros.TryGetValue(macroName, out var macro);
            // Awaits the helper and returns its result as is. UserSession comes from the base
            // controller and the cancellation token is passed along unchanged. After a missed
            // lookup, macro is null here, so how an unknown name ends up depends entirely on
            // FunctionList.
            return await UtilsFunction.FunctionList(macro, UserSession, cancellationToken);
        }

        /// <summary>
        /// Maps macro name to XML text, built once in the static initializer and shared by all
        /// requests. The field is readonly but the Dictionary itself is mutable, and nothing in
        /// this class changes it after startup. Every function in the macro is
        /// DisableControlsByValues with the same five string parameters: disableValues, ctrlIDs,
        /// clearMode, ctrlName and mode. For the owner_key, objectType and datePeriod groups,
        /// unconditional entries come first and entries with a Condition on that field follow. The
        /// last entry is the only one with clearMode 0 and mode 2; every earlier one uses clearMode
        /// 1000 and mode 0.
        /// </summary>
        private static readonly Dictionary<string, string> Macros = new Dictionary<string, string>
        {
            {"MsuEgrpSubHistDocLoad", @"<?xml version=""1.0"" encoding=""windows-1251""?>
<Functions>
	<Function Name=""DisableControlsByValues"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>1</Value><!--Физическое лицо-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.ul_name, 2.inn, 2.ogrn, 2.reg_date,
			       2.f_ul_name, 2.f_ul_country, 2.f_ul_reg_date, 2.f_ul_reg_num,
			       2.gov_code, 2.gov_type</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>0</Value><!--Разрешаем все контролы-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.fm, 2.im, 2.ot, 2.dob, 2.snils, 2.doc_name, 2.doc_s, 2.doc_n, 2.doc_issue, 2.doc_issue_date,
			       2.ul_name, 2.inn, 2.ogrn, 2.reg_date, 2.f_ul_name,
			       2.f_ul_country, 2.f_ul_reg_date, 2.f_ul_reg_num,
			       2.gov_code, 2.gov_type</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>

	<Function Name=""DisableControlsByValues"" Condition=""{2.owner_key}=1"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>1</Value><!--Физическое лицо-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.ul_name, 2.inn, 2.ogrn, 2.reg_date, 2.f_ul_name,
			       2.f_ul_country, 2.f_ul_reg_date, 2.f_ul_reg_num,
			       2.gov_code, 2.gov_type</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>

	<Function Name=""DisableControlsByValues"" Condition=""{2.owner_key}=2"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>2</Value><!--Российское юридическое лицо-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.fm, 2.im, 2.ot, 2.dob, 2.snils, 2.doc_name, 2.doc_s, 2.doc_n, 2.doc_issue, 2.doc_issue_date, 
			       2.f_ul_name, 2.f_ul_country, 2.f_ul_reg_date, 2.f_ul_reg_num,
			       2.gov_code, 2.gov_type</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>

	<Function Name=""DisableControlsByValues"" Condition=""{2.owner_key}=3"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>3</Value><!--Иностранное юридическое лицо-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.ul_name, 2.inn, 2.ogrn, 2.reg_date,
			       2.gov_code, 2.gov_type, 
			       2.fm, 2.im, 2.ot, 2.dob, 2.snils, 2.doc_name, 2.doc_s, 2.doc_n, 2.doc_issue, 2.doc_issue_date</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>

	<Function Name=""DisableControlsByValues"" Condition=""{2.owner_key}=4"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>4</Value><!--Публично-правовое образование-->
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>2.ul_name, 2.inn, 2.ogrn, 2.reg_date,
			       2.fm, 2.im, 2.ot, 2.dob, 2.snils, 2.doc_name, 2.doc_s, 2.doc_n, 2.doc_issue, 2.doc_issue_date,
	     		       2.f_ul_name, 2.f_ul_country, 2.f_ul_reg_date, 2.f_ul_reg_num</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.owner_key</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value></Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.ObjectParselKategName,1.ObjectParselKateg,1.ObjectBuildingUsage,1.ObjectRoomUsage</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.objectType</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.objectType}=2"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>2</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.ObjectRoomUsage,1.ObjectBuildingUsage</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.objectType</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.objectType}=3"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>3</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.ObjectBuildingUsage,1.objectParselKateg,1.objectParselKategName</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.objectType</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.objectType}=4"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>4</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.ObjectRoomUsage,1.objectParselKateg,1.objectParselKategName</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.objectType</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.objectType}!=2 and {1.objectType}!=3 and {1.objectType}!=4"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>1,5,6,7,8</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.ObjectRoomUsage,1.ObjectBuildingUsage,1.objectParselKateg,1.objectParselKategName</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.objectType</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value></Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.date, 1.dateStart, 1.dateEnd</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.datePeriod</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.datePeriod}=1"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>1</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.dateStart,1.dateEnd</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.datePeriod</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.datePeriod}=2"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>2</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.date</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.datePeriod</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"" Condition=""{1.datePeriod}=0"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>0</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>1.date,1.dateStart,1.dateEnd</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>1.datePeriod</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues"">
    		<Param Name=""disableValues"" Type=""string"">
	      		<Value>Российская Федерация</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlIDs"" Type=""string"">
      			<Value>3.sbj_okato</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""clearMode"" Type=""string"">
      			<Value>1000</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""ctrlName"" Type=""string"">
      			<Value>2.gov_code</Value>
      			<Rel></Rel>
    		</Param>
    		<Param Name=""mode"" Type=""string"">
      			<Value>0</Value> 
      			<Rel></Rel>
    		</Param>
	</Function>
	<Function Name=""DisableControlsByValues""  Condition=""'{1.Status}'!='Проект'"">
	    <Param Name=""disableValues"" Type=""string"">
      		<Value>Проект</Value>
	      <Rel></Rel>
	    </Param>
	    <Param Name=""ctrlIDs"" Type=""string"">
	      <Value>3.sbj_type,3.sbj_name,3.sbj_okato,3.sbj_oktmo,3.sbj_phone,3.sbj_email,3.ag_type,3.ag_type_name,3.ag_fm,3.ag_im,3.ag_ot,3.ag_snils,3.ag_doc_kind,3.ag_doc_name,3.ag_doc_s,3.ag_doc_n,3.ag_doc_issue,3.ag_doc_issue_date,3.ag_phone,
             2.owner,2.fm,2.im,2.ot,2.dob,2.snils,2.doc_name,2.doc_s,2.doc_n,2.doc_issue,2.doc_issue_date,2.ul_name,2.inn,2.ogrn,2.reg_date,2.f_ul_name,2.f_ul_country,2.f_ul_reg_date,2.f_ul_reg_num,2.gov_code,2.gov_type,2.owner_key,2.doc_kind,
             1.objectType,1.objectRoomUsage,1.objectBuildingUsage,1.objectParselKateg,1.datePeriod,1.date,1.dateStart,1.dateEnd</Value>
	      <Rel></Rel>
	    </Param>
	    <Param Name=""clearMode"" Type=""string"">
	      <Value>0</Value>
	      <Rel></Rel>
	    </Param>
	    <Param Name=""ctrlName"" Type=""string"">
	      <Value>1.status</Value>
	      <Rel></Rel>
	    </Param>
	    <Param Name=""mode"" Type=""string"">
	      <Value>2</Value> 
	      <Rel></Rel>
	    </Param>
	</Function>
</Functions>"}
        };
    }
}
