/*
 * Compares an uploaded file against a budget report. It checks that the file exists in the upload
 * folder named by the token and checks its extension against the masks from the comparison
 * settings. It then runs the comparison. The result is an error object, a token and template list
 * for the caller to choose from, or the base class's Print output.
 */
using Allabex.Core.ApplicationStorage;
using Allabex.Budget.DomainModels.Report;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects;
using Allabex.Core.ReportGenerator.Models;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.Projects;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Models.Print
{
    public class BudgetReport : ReportModelCommon
    {
        public BudgetReport(ModelProvider<ReportManagerModel> reportManagerModelProvider, string clientId, UserSession userSession, string signalRRid,
            PushBackgroundHandler handler, ILogger logger, ISessionStorage sessionStorage, CancellationToken token = default)
            : base(reportManagerModelProvider, null, clientId, userSession, signalRRid, handler, logger, sessionStorage, token)
        {

        }

        /// <summary>
        /// Without a template name the templates are loaded. If DataTemplate has more than one row,
        /// the token and the list are returned so the caller can choose. Otherwise the first
        /// template is used, which needs at least one entry. A null DataTemplate makes the
        /// comparison false, so that case also takes the first template.
        /// </summary>
        public async Task<object> CompareReport(ReportOutcome outcome, ReportIdentifier identifier, string childCode, string shablon, string token, string file)
        {
            if (Utils.IsStringEmpty(shablon))
            {
                var shablons = await GetNameShablons(outcome);
                if (shablons.DataTemplate?.Tables[0].Rows.Count > 1) return new object[] { token, shablons };

                shablon = shablons.Templates[0].Name;
            }

            // The name is cleaned before it is used as the search pattern below.
            file = UtilsFile.ReplaceInvalidCharacters(file);

            return await CompareReport2Async(UserSession, token, file, outcome, identifier, shablon, outcome.VariantName, childCode);
        }

        private async Task<object> CompareReport2Async(UserSession user, string token, string file, ReportOutcome outcome,
            ReportIdentifier identifier, string shablon, string title, string childCode, CancellationToken cancellationToken = default)
        {
            var path = Path.Combine(PathProvider.GetCommonPhysicalToUploads(), token);
            // The file name acts as a Directory.GetFiles search pattern, and every match is passed
            // to the comparison.
            var files = Directory.GetFiles(path, file);

            if (files.Length == 0)
            {
                return new
                {
                    Error = new { Type = "FileNotFoundException", File = file }
                };
            }

            var restoredOutcome = await UtilsReport.RestoreOutcomeAsync(user, outcome, identifier, cancellationToken);
            var compare = new ReportCompare
            {
                ObjCode = outcome.ReportControls.Code,
                ChildCode = childCode,
                ByOneFile = true
            };

            var model = SimpleModelProvider.ResolveModel<BudgetPrintModel>(user.DataSource);
            var tuple = model.GetNastrCompareReport(Handler, compare, restoredOutcome.ReportControls);

            // An empty mask list skips the format check entirely.
            if (!string.IsNullOrEmpty(tuple.Item1.FileMask))
            {
                // Masks are separated by semicolons. Each becomes a regex in which "." is literal,
                // "*" matches any run and "?" matches one character, compared upper-cased against
                // the file's extension. Example: mask "*.csv" becomes ".*[.]CSV", so "data.csv"
                // passes and "data.txt" yields the format error.
                var masks = tuple.Item1.FileMask.Split(';');
                var match = false;

                foreach (var matchExt in masks.Select(mask => Regex.Match(Path.GetExtension(file).ToUpper(), mask.ToUpper().Replace(".", "[.]").Replace("*", ".*").Replace("?", "."))))
                {
                    match = matchExt.Success;
                    if (match)
                    {
                        break;
                    }
                }
                if (!match)
                {
                    return new
                    {
                        Error = new { Type = "FileFormatException", File = file, tuple.Item1.FileMask }
                    };
                }
            }

            var result = await model.CompareReportWebAsync(tuple.Item1, files, shablon, title);
            var outcomes = result.Item1;
            var htmlResult = result.Item2;

            // The first outcome's task arguments go into TaskArgs before Print runs. If there are
            // no outcomes, htmlResult is returned as is, even when it is null.
            if (outcomes != null && outcomes.Count > 0)
            {
                TaskArgs = outcomes[0].TaskArguments;
                if (htmlResult != null && !string.IsNullOrEmpty(htmlResult.HtmlCode))
                {
                    return Print(htmlResult);
                }
                // An empty HtmlCode still prints, but it passes null instead of the result.
                return Print(null);
            }
            return htmlResult;
        }
    }
}
