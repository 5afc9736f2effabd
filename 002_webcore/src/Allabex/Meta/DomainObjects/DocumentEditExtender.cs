/*
 * Renames the tables of a document's data set to the object's alias names and can then link child
 * tables to parent tables. Renaming runs first because the relation names are built from the new
 * table names. It returns without changes when the outcome, its data or the alias list is null.
 */
using System.Data;
using Allabex.Core.DomainObjects;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Подготовка данных документа по псевдонимам таблиц объекта.
    /// </summary>
    public static class DocumentEditExtender
    {
        /// <summary>
        /// Даёт таблицам данных имена псевдонимов (по порядковому номеру таблицы) и, если
        /// <paramref name="addRelations"/>, связывает дочерние таблицы с родительскими.
        /// Псевдоним без таблицы или связь без столбцов пропускаются.
        /// </summary>
        public static void PrepareDocument(SchemableRelationalOutcome outcome, string objCode, ObjectAliases.ObjectAliases objectAliases, bool addRelations = false)
        {
            var data = outcome?.Data;
            if (data == null || objectAliases?.Aliases == null)
            {
                return;
            }

            foreach (var alias in objectAliases.Aliases)
            {
                // Order counts from 1, so Order 2 renames Tables[1]. A name already held by a
                // table is skipped, because table names in a data set must be unique.
                if (alias.Order >= 1 && alias.Order <= data.Tables.Count && !string.IsNullOrEmpty(alias.Name)
                    && !data.Tables.Contains(alias.Name))
                {
                    data.Tables[alias.Order - 1].TableName = alias.Name;
                }
            }

            if (!addRelations)
            {
                return;
            }

            foreach (var alias in objectAliases.Aliases)
            {
                var relation = alias.Relation;
                if (relation == null || alias.Order < 1 || alias.Order > data.Tables.Count
                    || relation.ParentTableOrder < 1 || relation.ParentTableOrder > data.Tables.Count)
                {
                    continue;
                }

                var parent = data.Tables[relation.ParentTableOrder - 1];
                var child = data.Tables[alias.Order - 1];
                // A relation needs both columns to exist and to have the same type, or the
                // DataRelation constructor throws, so such links are skipped.
                if (!parent.Columns.Contains(relation.ParentColumnName) || !child.Columns.Contains(relation.ChildColumnName)
                    || parent.Columns[relation.ParentColumnName].DataType != child.Columns[relation.ChildColumnName].DataType)
                {
                    continue;
                }

                // For objCode DOC, parent Header and child Rows, the name is DOC_Header_Rows. The
                // Contains check stops a second call from adding the same relation again.
                var name = $"{objCode}_{parent.TableName}_{child.TableName}";
                if (!data.Relations.Contains(name))
                {
                    // false creates no constraints, so child rows without a matching parent are
                    // still accepted.
                    data.Relations.Add(new DataRelation(name, parent.Columns[relation.ParentColumnName], child.Columns[relation.ChildColumnName], false));
                }
            }
        }
    }
}
