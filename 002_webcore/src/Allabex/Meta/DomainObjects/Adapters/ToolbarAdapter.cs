using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Панель инструментов объекта (dbo.meta_toolbar_button).
    /// </summary>
    public class ToolbarAdapter : MetaObjectAdapter
    {
        /// <summary>
        /// Кнопки объекта для документа (кнопки всех документов и кнопки этого документа), при
        /// <see cref="ToolbarIdentifier.Visible"/> — только видимые. При
        /// <see cref="CommandArguments.NeedVerification"/>, если объект не изменялся позже
        /// <see cref="CommandArguments.ModificationTime"/>, — панель без кнопок с признаком IsNotModified.
        /// Для неизвестного объекта — null.
        /// </summary>
        public virtual async Task<ToolbarOutcome> LoadOutcomeAsync(CommandArguments args, ToolbarIdentifier identifier, CancellationToken cancellationToken = default)
        {
            var info = await ReadObjectAsync(args, identifier?.ObjectCode, cancellationToken);
            if (info == null)
            {
                return null;
            }

            var outcome = new ToolbarOutcome { ModificationTime = info.Modified };
            if (args.NeedVerification && info.Modified <= args.ModificationTime)
            {
                outcome.IsNotModified = true;
                return outcome;
            }

            var table = await SelectAsync(args,
                "SELECT code, title, icon, visible FROM dbo.meta_toolbar_button WHERE obj_code = $1 AND (doc_code = '' OR doc_code = $2) AND (NOT $3 OR visible) ORDER BY ord, code",
                cancellationToken, info.ObjectCode, identifier.DocCode ?? string.Empty, identifier.Visible);
            foreach (DataRow row in table.Rows)
            {
                outcome.Buttons.Add(new ToolbarButton
                {
                    Code = (string)row["code"],
                    Title = row["title"] as string,
                    Icon = row["icon"] as string,
                    Visible = (bool)row["visible"]
                });
            }

            return outcome;
        }
    }
}
