/*
 * Resolves a macro declaration into its list of function entries and reads parameter values from
 * one entry. When the first function is "MacroExecuter" or "Macro", its "object" and "property"
 * parameters name a stored setting, whose value is itself a macro. That value is resolved again
 * recursively until a plain function list comes back.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.SqlBuilder;

namespace web_core
{
    public static class UtilsFunction
    {
        public static async Task<List<FunctionsFunction>> FunctionList(string strMacro, UserSession user, CancellationToken cancellationToken = default)
        {
            // Null, not an empty list, is returned for an empty macro, one that deserializes to
            // nothing, or one with no items.
            if (string.IsNullOrEmpty(strMacro)) return null;
            string macro = MacroUtils.PrepareMacroDeclaration(strMacro);
            var functions = Functions.Deserialize(macro);
            if (functions?.Items == null) return null;
            if (functions.Items.Length == 0) return null;
            var function = functions.Items[0];
            if (!Utils.IsStringsEqual(function.Name, "MacroExecuter") && !Utils.IsStringsEqual(function.Name, "Macro")) return functions.Items.ToList();
            // First throws if the redirecting function lacks an "object" or "property" parameter.
            string strObject = function.Param.First(p => Utils.IsStringsEqual(p.Name, "object")).Value;
            string strProp = function.Param.First(p => Utils.IsStringsEqual(p.Name, "property")).Value;
            string result = await user.GetAdapter<SettingsAdapter>().GetValueAsync(new CommandArguments(user.DataSource), null, strObject, strProp, 0, cancellationToken);
            // The cancellation token is not passed to the recursive call.
            return await FunctionList(result, user);
        }


        public static string ParamValue(FunctionsFunction functionsFunction, string paramNames)
        {
            if (Utils.IsStringEmpty(paramNames)) return string.Empty;
            if (functionsFunction is null) return string.Empty;
            // Only the whole string is trimmed, so "a, b" searches for "a" and " b". Matching is
            // case-sensitive. The first listed name with a non-empty value wins, otherwise the
            // result is empty.
            var splitNames = paramNames.Trim().Split(',');
            foreach (var splitName in splitNames)
            {
                var par = functionsFunction.Param.ToList().Find(p => p.Name == splitName);
                if (par is null || Utils.IsStringEmpty(par.Value)) continue;
                return par.Value;
            }

            return string.Empty;
        }
    }
}
