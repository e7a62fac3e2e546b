/*
 * Turns a query-designer description (QueryBuilderDesignInfo) into PostgreSQL SQL text without
 * running it. BuildQuery chooses one of three shapes. The first is a single designer expression
 * previewed on its own. The second is a full SELECT built from the selected columns, the
 * expression columns, a FROM clause with joins, a WHERE clause, a GROUP BY and an optional row
 * limit. The third is a stored procedure call. Schema and table names are read from TableInfo
 * lists through GetSchemaName and GetTableName; names are double-quoted with embedded double
 * quotes doubled, and literal values are single-quoted with embedded single quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace BoldReports.Data.PostgreSQL
{
    /// <summary>
    /// Instances hold no fields, so one instance can be reused for any number of builds.
    /// </summary>
    public class PostgreSQLQueryBuilder
    {
        // Numeric and date filters also take these operators besides the join operators.
        private static readonly string[] FilterOperators = { "<", ">", "<>", "Between", "Not Between" };

        /// <summary>
        /// Branch order sets precedence: an expression with a non-empty name wins even when tables
        /// are present, and a stored procedure is used only when there are no tables. If none
        /// applies, the result is an empty string. The command argument is read only in the stored
        /// procedure branch, for its CommandType.
        /// </summary>
        public string BuildQuery(QueryBuilderDesignInfo queryInfo, Command command)
        {
            string queryBuilder = string.Empty;
            if (queryInfo.Expression != null && !string.IsNullOrEmpty(queryInfo.Expression.Name))
            {
                queryBuilder = BuildExp(queryInfo, queryInfo.Expression);
            }
            else if (queryInfo.Tables != null && queryInfo.Tables.Count > 0)
            {
                queryBuilder += "SELECT ";
                var column = this.BuildSelectClause(queryInfo);
                queryBuilder += column;
                // BuildExpClause is told whether any plain column was written, so it can decide
                // whether its expression columns need a leading comma. With no selected columns,
                // the expressions start the list directly.
                queryBuilder += this.BuildExpClause(queryInfo, column.Length > 0);
                queryBuilder += " FROM " + BuildFromClause(queryInfo);
                // Clauses are appended in SQL order, WHERE before GROUP BY and LIMIT last.
                // BuildWhereClause and BuildGroupByClause return empty strings when they have
                // nothing to add.
                queryBuilder += BuildWhereClause(queryInfo);
                queryBuilder += this.BuildGroupByClause(queryInfo);
                // Preview mode caps the result at 100 rows; a normal build has no limit.
                queryBuilder += queryInfo.IsPreview ? "\nLIMIT 100" : "";
            }
            else if (queryInfo.StoredProcedure != null)
            {
                queryBuilder = this.BuildStoreProcedure(queryInfo.StoredProcedure, command.CommandType);
            }

            return queryBuilder;
        }

        /// <summary>
        /// Previews one expression by selecting only its expanded text in parentheses from the
        /// designer's tables, with no alias, filter or grouping, and always limits it to 100 rows.
        /// With no tables it returns an empty string.
        /// </summary>
        public string BuildExp(QueryBuilderDesignInfo queryInfo, Expression expression)
        {
            string queryBuilder = string.Empty;
            if (queryInfo.Tables != null && queryInfo.Tables.Count > 0)
            {
                queryBuilder = "SELECT ";
                queryBuilder += "(" + this.BuildExpColumn(queryInfo, expression) + ")";
                queryBuilder += " FROM " + BuildFromClause(queryInfo);
                queryBuilder += "\nLIMIT 100";
            }

            return queryBuilder;
        }

        /// <summary>
        /// Expands one expression into SQL in three steps: it inlines other expressions it names,
        /// runs the result through ExpressionParser, then replaces column placeholders with
        /// qualified column names. For column Price of table Sales in schema public, [Price] * 2
        /// becomes "public"."Sales"."Price" * 2. Placeholders are replaced in table order, so when
        /// two tables share a column name, the first table's column takes every occurrence.
        /// </summary>
        private string BuildExpColumn(QueryBuilderDesignInfo queryInfo, Expression exp)
        {
            string expString = exp.QueryExp;
            string expName = exp.Name;
            // Inlining runs before parsing, so the parser sees the full expression with every
            // referred expression already in place.
            expString = GetHierarchyExp(expName, expString, queryInfo.Expressions);
            ExpressionParser expressionParser = new ExpressionParser();
            expString = expressionParser.ParseExpression(expString);
            var errorList = expressionParser.GetParserErrors();
            // Parser errors stop the whole build: they are joined with commas into one exception.
            if (errorList != null && errorList.Any())
            {
                throw new Exception(string.Join(",", errorList.ToArray()));
            }

            for (int i = 0; i < queryInfo.Tables.Count; i++)
            {
                var table = queryInfo.Tables[i];
                for (int j = 0; j < table.Columns.Count; j++)
                {
                    var columnName = table.Columns[j];
                    // A column with an alias is matched only by the [Name(Alias)] form; its plain
                    // [Name] form is left as it is.
                    string placeholder = "[" + columnName.Name + "]";
                    if (!string.IsNullOrEmpty(columnName.AliasName) && columnName.AliasName.Length > 0)
                    {
                        placeholder = "[" + columnName.Name + "(" + columnName.AliasName + ")]";
                    }

                    if (!string.IsNullOrEmpty(expString) && expString.IndexOf(placeholder, StringComparison.OrdinalIgnoreCase)
                        != -1)
                    {
                        string columnReference = "\"" + this.GetSchemaName(table.TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(table.Name) + "\"" + "." + "\"" + EscapeIdentifier(columnName.Name) + "\"";
                        // Matching and replacement ignore case, so [price] and [PRICE] resolve to
                        // the same column.
                        expString = expString.Replace(placeholder, columnReference, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }

            return expString;
        }

        /// <summary>
        /// Inlines the placeholders of other expressions, wrapping each one in parentheses. After
        /// one placeholder is replaced, the method starts over from the first expression, so
        /// placeholders brought in by the inlined text are expanded too. Example: with A = [B] + 1
        /// and B = [Price] * 2, expanding A gives ([Price] * 2) + 1. It returns once no other
        /// expression's placeholder is left.
        /// </summary>
        private string GetHierarchyExp(string name, string expression, List<Expression> expr)
        {
            if (expr != null && expr.Any())
            {
                for (int i = 0; i < expr.Count; i++)
                {
                    // The expression being built is skipped, so its own name is never looked up as
                    // a placeholder.
                    if (expr[i].Name != name)
                    {
                        string placeholder = "[" + expr[i].Name + "]";
                        // The referred expression keeps its own precedence inside the one that refers to it.
                        string referredExp = "(" + expr[i].QueryExp + ")";
                        if (expression.IndexOf(placeholder, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            // Replace swaps every occurrence of that placeholder, not just the
                            // first.
                            expression = expression.Replace(placeholder, referredExp, StringComparison.OrdinalIgnoreCase);
                            expression = GetHierarchyExp(name, expression, expr);
                            return expression;
                        }
                    }
                }
            }

            return expression;
        }

        /// <summary>
        /// Builds the plain SELECT list from every selected column, table by table and column by
        /// column, separated by a comma and newline. Each column is written as schema, table and
        /// column in double quotes, wrapped in its aggregate function when one is set, then
        /// followed by its alias. Returns an empty string when nothing is selected.
        /// </summary>
        public string BuildSelectClause(QueryBuilderDesignInfo queryInfo)
        {
            string column = string.Empty;
            for (int i = 0; i < queryInfo.Tables.Count; i++)
            {
                var table = queryInfo.Tables[i];
                for (int j = 0; j < table.Columns.Count; j++)
                {
                    var columnName = table.Columns[j];
                    if (columnName.IsSelected)
                    {
                        string aliasName = string.Empty;
                        if (!string.IsNullOrEmpty(columnName.AliasName) && columnName.AliasName.Length > 0)
                        {
                            // The alias is escaped like any identifier, so a double quote inside
                            // it is doubled rather than ending the name.
                            aliasName = " AS " + "\"" + EscapeIdentifier(columnName.AliasName) + "\"";
                        }

                        column += (column.Length > 0 ? ",\n" : string.Empty) + GetAggregateField(
                            "\"" + this.GetSchemaName(table.TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(table.Name) + "\"" + "." + "\"" + EscapeIdentifier(columnName.Name) + "\"",
                            columnName.AggregateType) + aliasName;
                    }
                }
            }

            return column;
        }

        /// <summary>
        /// Groups by the plain selected columns when another selected column is aggregated.
        /// </summary>
        public string BuildGroupByClause(QueryBuilderDesignInfo queryInfo)
        {
            // Collects the qualified unaggregated columns, written exactly as in the SELECT list
            // so that the GROUP BY matches them.
            List<string> plainColumns = new List<string>();
            bool isAggregated = false;
            foreach (var table in queryInfo.Tables)
            {
                foreach (var columnName in table.Columns.Where(column => column.IsSelected))
                {
                    string field = "\"" + this.GetSchemaName(table.TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(table.Name) + "\"" + "." + "\"" + EscapeIdentifier(columnName.Name) + "\"";
                    // A column counts as plain when GetAggregateField hands back its input
                    // unchanged. That happens for every aggregate name it does not know, including
                    // null and empty.
                    if (GetAggregateField(field, columnName.AggregateType) == field)
                    {
                        plainColumns.Add(field);
                    }
                    else
                    {
                        isAggregated = true;
                    }
                }
            }

            // GROUP BY is written only when at least one selected column is aggregated and at
            // least one is plain. If all or none are aggregated, nothing is added.
            return isAggregated && plainColumns.Any() ? " GROUP BY " + string.Join(", ", plainColumns) : string.Empty;
        }

        /// <summary>
        /// One table gives its qualified name. Several tables give the first join's left table
        /// followed by JOIN clauses, and several tables without joins give an empty string. Joins
        /// are added in an order where each new JOIN links to a table already in the clause, not in
        /// list order.
        /// </summary>
        public string BuildFromClause(QueryBuilderDesignInfo queryInfo)
        {
            string tableName = string.Empty;

            if (queryInfo.Tables != null && queryInfo.Tables.Count == 1)
            {
                tableName = "\"" + this.GetSchemaName(queryInfo.Tables[0].TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(queryInfo.Tables[0].Name) + "\"";
            }
            else if (queryInfo.Tables != null && queryInfo.Tables.Count > 1 && queryInfo.Joins != null && queryInfo.Joins.Any())
            {
                // Tracks table names already in the clause and relation keys already used; a join
                // whose key was used is never added twice.
                HashSet<string> includeRelatedTables = new HashSet<string>();
                HashSet<string> includeRelationKeys = new HashSet<string>();
                int includedCount = 0;
                int currentRelation = 0;
                int prevIncludedCount = 0;

                List<Join> joins = queryInfo.Joins.ConvertAll(t => t.Clone() as Join);

                // The left table of the first join anchors the chain, and every later join must
                // touch a table already in this set.
                tableName += "\"" + this.GetSchemaName(queryInfo.Joins[0].LeftTableInfo) + "\"" + "." + "\"" + GetTableName(queryInfo.Joins[0].LeftTableInfo) + "\"";
                includeRelatedTables.Add(GetTableName(queryInfo.Joins[0].LeftTableInfo));

                // Joins are scanned round robin. Example with joins A-B, C-D, B-C: the first pass
                // adds A-B, skips C-D because neither C nor D is in yet, then adds B-C. The second
                // pass adds C-D because C is now in, and the count reaches three.
                while (includedCount < queryInfo.Joins.Count)
                {
                    string rTable = string.Empty;
                    List<JoinField> joinField = new List<JoinField>();
                    string relSchema = this.GetSchemaName(queryInfo.Joins[currentRelation].LeftTableInfo);
                    string relTable = GetTableName(queryInfo.Joins[currentRelation].LeftTableInfo);
                    string joinSchema = this.GetSchemaName(queryInfo.Joins[currentRelation].RightTableInfo);
                    string joinTableName = GetTableName(queryInfo.Joins[currentRelation].RightTableInfo);
                    // A join that touches no included table is skipped for now and retried on a
                    // later pass.
                    if (includeRelatedTables.Contains(relTable) || includeRelatedTables.Contains(joinTableName))
                    {
                        if (!includeRelationKeys.Contains(queryInfo.Joins[currentRelation].RelationKey))
                        {
                            joinField = queryInfo.Joins[currentRelation].JoinFields;
                            // Whichever side is not yet in the clause becomes the table after
                            // JOIN; when both sides are already in, the right table is named.
                            if (!includeRelatedTables.Contains(relTable))
                            {
                                rTable = "\"" + relSchema + "\"" + "." + "\"" + relTable + "\"";
                                includeRelatedTables.Add(relTable);
                            }
                            else
                            {
                                rTable = "\"" + joinSchema + "\"" + "." + "\"" + joinTableName + "\"";
                                includeRelatedTables.Add(joinTableName);
                            }

                            string joinCondition = string.Empty;
                            for (int i = 0; i < joinField.Count; i++)
                            {
                                string leftField = "\"" + relSchema + "\"" + "." + "\"" + relTable + "\"" + "." + "\"" + EscapeIdentifier(joinField[i].LeftField) + "\"";
                                // A checked value compares the left column with a quoted literal
                                // from FieldValue instead of a right column.
                                string rightField = joinField[i].IsValueChecked ? "'" + EscapeLiteral(joinField[i].FieldValue) + "'" : "\"" + joinSchema + "\"" + "." + "\"" + joinTableName + "\"" + "." + "\"" + EscapeIdentifier(joinField[i].RightField) + "\"";
                                // Join operators are checked only against the base list (=, !=,
                                // >=, <=), so any other operator here throws. Several fields are
                                // combined with AND.
                                joinCondition += (joinCondition.Length > 0 ? " AND " : "") + leftField + GetValidOperator(joinField[i].OperatorType) + rightField;
                            }

                            // Example: a LeftJoin becomes LEFT OUTER JOIN followed by the quoted
                            // table and its ON condition.
                            tableName += " " + GetJoinType(queryInfo.Joins[currentRelation].JoinType).ToUpper() + " JOIN " + rTable + " ON " + joinCondition;
                            includeRelationKeys.Add(queryInfo.Joins[currentRelation].RelationKey);
                            includedCount++;
                        }
                    }

                    currentRelation++;

                    // At the end of each pass the index wraps to zero. If the pass added no join,
                    // the remaining joins cannot connect to the chain, so the loop ends and leaves
                    // them out.
                    if (currentRelation == queryInfo.Joins.Count)
                    {
                        currentRelation = 0;
                        if (prevIncludedCount == includedCount)
                        {
                            break;
                        }

                        prevIncludedCount = includedCount;
                    }
                }
            }

            return tableName;
        }

        /// <summary>
        /// Writes every designer expression as an extra column, expanded by BuildExpColumn and
        /// aliased by its name, separated by a comma and newline. A parser error in any one of them
        /// throws and stops the build.
        /// </summary>
        public string BuildExpClause(QueryBuilderDesignInfo queryInfo, bool isColumn)
        {
            string query = string.Empty;
            if (queryInfo.Expressions != null && queryInfo.Expressions.Count > 0)
            {
                for (int i = 0; i < queryInfo.Expressions.Count; i++)
                {
                    string expName = queryInfo.Expressions[i].Name;
                    string expString = BuildExpColumn(queryInfo, queryInfo.Expressions[i]);
                    query += (query.Length > 0 ? ",\n" : "") + expString + " AS \"" + EscapeIdentifier(expName) + "\"";
                }

                // The leading comma is added only when plain columns come before, so the SELECT
                // list never starts with a comma.
                if (query.Length > 0 & isColumn)
                {
                    query = ",\n" + query;
                }
            }

            return query;
        }

        /// <summary>
        /// Joins the conditions of all filters into one parenthesized group after WHERE,
        /// dispatching each filter on its .NET type name. The first kept condition opens the group.
        /// Each later one is joined by its own Condition: OR when that is "or" in any case, AND
        /// otherwise. Example: filters x and y, with y set to OR, give WHERE ((x) OR (y)). With no
        /// filters, or none that gives a condition, the result is an empty string.
        /// </summary>
        public string BuildWhereClause(QueryBuilderDesignInfo queryInfo)
        {
            string condition = string.Empty;
            string whereClause = " WHERE  (";
            if (queryInfo.Filters != null && queryInfo.Filters.Count > 0)
            {
                for (int i = 0; i < queryInfo.Filters.Count; i++)
                {
                    QueryFilter item = queryInfo.Filters[i];
                    var conditionClause = !string.IsNullOrEmpty(queryInfo.Filters[i].Condition) && queryInfo.Filters[i].Condition.ToLower() == "or" ? " OR " : " AND ";
                    string filterCondition = string.Empty;
                    // Integer and floating-point types all go through BuildDataFilter, which
                    // writes the converted values without adding quotes.
                    if (item.DataType == "System.Int32" || item.DataType == "System.Int16" || item.DataType == "System.Int64" || item.DataType == "System.Double" || item.DataType == "System.Single" || item.DataType == "System.Decimal")
                    {
                        filterCondition = BuildDataFilter(item);
                    }
                    else if (item.DataType == "System.Boolean")
                    {
                        filterCondition = this.BuildBoolFilter(item);
                    }
                    else if (item.DataType == "System.String")
                    {
                        filterCondition = this.BuildStringFilter(item);
                    }
                    else if (item.DataType == "System.Guid")
                    {
                        filterCondition = this.BuildGuidFilter(item);
                    }
                    else if (item.DataType == "System.DateTime" || item.DataType == "System.DateTimeOffset")
                    {
                        filterCondition = this.BuildDateFilter(item);
                    }

                    // A filter that gives no condition, like one of an unknown type, is left out.
                    if (filterCondition.Length > 0)
                    {
                        // With mixed connectors, SQL gives AND precedence over OR inside the
                        // group, so a AND b OR c reads as (a AND b) OR c.
                        condition = condition + (condition.Length > 0 ? conditionClause : whereClause) + filterCondition;
                    }
                }

                // The group is closed only when it was opened, so an empty result has no stray
                // parenthesis.
                condition += condition.Length > 0 ? ")" : string.Empty;
            }

            return condition;
        }

        /// <summary>
        /// For the StoredProcedure command type, builds a CALL with every parameter value as a
        /// quoted literal in list order, for example CALL "s"."p"('1','x'). When there are no
        /// parameters it writes empty parentheses. Any other command type gets just the qualified
        /// name.
        /// </summary>
        public string BuildStoreProcedure(StoredProcedure procedure, CommandType commandType)
        {
            string query = string.Empty;
            if (commandType == CommandType.StoredProcedure)
            {
                query = "CALL \"" + this.GetSchemaName(procedure.ProcedureInfo) + "\"" + ".\"" + GetTableName(procedure.ProcedureInfo) + "\"";
                if (procedure.Parameters != null && procedure.Parameters.Count > 0)
                {
                    query += "(";
                    for (int i = 0; i < procedure.Parameters.Count; i++)
                    {
                        SParameter parameter = procedure.Parameters[i];
                        if (i != 0)
                        {
                            query += ",";
                        }

                        // Every value is written as a quoted literal whatever its type; PostgreSQL
                        // resolves such untyped literals against the procedure's parameter types.
                        query += "'" + EscapeLiteral(parameter.Value) + "'";
                    }

                    query += ")";
                }
                else
                {
                    query += "()";
                }
            }
            else
            {
                query = "\"" + this.GetSchemaName(procedure.ProcedureInfo) + "\"" + ".\"" + this.GetTableName(procedure.ProcedureInfo) + "\"";
            }

            return query;
        }

        /// <summary>
        /// Returns the escaped name of the first SCHEMANAME entry. When the list has none it
        /// returns an empty string, which leaves an empty quoted name in the output.
        /// </summary>
        private string GetSchemaName(List<TableInfo> tableInfo)
        {
            for (int i = 0; i < tableInfo.Count; i++)
            {
                if (tableInfo[i].SchemaTypes == SchemaTypes.SCHEMANAME)
                {
                    return EscapeIdentifier(tableInfo[i].Name);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps an aggregate name to its PostgreSQL function. StDev and Var use the sample forms
        /// and their P variants the population forms; the Distinct names put DISTINCT inside the
        /// call.
        /// </summary>
        private string GetAggregateField(string field, string aggregation)
        {
            string aggregateField = string.Empty;
            switch (aggregation)
            {
                case "Sum":
                    aggregateField = "SUM(" + field + ")";
                    break;
                case "Avg":
                    aggregateField = "AVG(" + field + ")";
                    break;
                case "Min":
                    aggregateField = "MIN(" + field + ")";
                    break;
                case "Max":
                    aggregateField = "MAX(" + field + ")";
                    break;
                case "Count":
                    aggregateField = "COUNT(" + field + ")";
                    break;
                case "StDev":
                    aggregateField = "STDDEV_SAMP(" + field + ")";
                    break;
                case "StDevP":
                    aggregateField = "STDDEV_POP(" + field + ")";
                    break;
                case "Var":
                    aggregateField = "VAR_SAMP(" + field + ")";
                    break;
                case "VarP":
                    aggregateField = "VAR_POP(" + field + ")";
                    break;
                case "SumDistinct":
                    aggregateField = "SUM(DISTINCT " + field + ")";
                    break;
                case "AvgDistinct":
                    aggregateField = "AVG(DISTINCT " + field + ")";
                    break;
                case "MinDistinct":
                    aggregateField = "MIN(DISTINCT " + field + ")";
                    break;
                case "MaxDistinct":
                    aggregateField = "MAX(DISTINCT " + field + ")";
                    break;
                case "CountDistinct":
                    aggregateField = "COUNT(DISTINCT " + field + ")";
                    break;
                // Any other name, null included, returns the field unchanged; BuildGroupByClause
                // relies on this to tell plain columns from aggregated ones.
                default:
                    aggregateField = field;
                    break;
            }

            return aggregateField;
        }

        /// <summary>
        /// Only Full, Left and Right map to outer joins; every other value, inner included, gives
        /// Inner. The caller upper-cases the text.
        /// </summary>
        private string GetJoinType(JoinType joinType)
        {
            if (joinType == JoinType.FullJoin)
            {
                return "Full Outer";
            }
            else if (joinType == JoinType.LeftJoin)
            {
                return "Left Outer";
            }
            else if (joinType == JoinType.RightJoin)
            {
                return "Right Outer";
            }

            return "Inner";
        }

        /// <summary>
        /// Returns the operator unchanged when it is =, !=, &gt;= or &lt;=, or one of the extra
        /// operators the caller passes; otherwise it throws. Matching is exact and case-sensitive,
        /// so a validated operator's text is always one of these listed strings.
        /// </summary>
        private string GetValidOperator(string operatorType, params string[] otherOperators)
        {
            HashSet<string> validOperators = new HashSet<string>() { "=", "!=", ">=", "<="
            };

            if (validOperators.Contains(operatorType) || otherOperators.Contains(operatorType))
            {
                return operatorType;
            }

            throw new Exception(string.Format("Invalid Operator Type: {0}", operatorType));
        }

        /// <summary>
        /// Returns the escaped name of the first view, table or CTE entry, or an empty string when
        /// there is none.
        /// </summary>
        private string GetTableName(List<TableInfo> tableInfo)
        {
            for (int i = 0; i < tableInfo.Count; i++)
            {
                if (tableInfo[i].SchemaTypes == SchemaTypes.VIEWNAME || tableInfo[i].SchemaTypes == SchemaTypes.TABLENAME || tableInfo[i].SchemaTypes == SchemaTypes.CTE)
                {
                    return EscapeIdentifier(tableInfo[i].Name);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Doubles embedded double quotes, the PostgreSQL escape inside a quoted identifier: my"tab
        /// becomes my""tab. Null gives an empty string, and callers add the outer quotes.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? string.Empty : name.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Converts the value to text and doubles single quotes, so O'Brien becomes O''Brien. A
        /// null value gives an empty string, and callers add the outer quotes.
        /// </summary>
        private string EscapeLiteral(object value)
        {
            string text = Convert.ToString(value);
            return text == null ? string.Empty : text.Replace("'", "''");
        }

        /// <summary>
        /// Builds a numeric comparison on the qualified column. Literal values go through
        /// PostgreSQLHelper.converDataType and are written without quotes; with IsQueryParameter,
        /// the parameter names are written instead. Operators are checked against the base list
        /// plus FilterOperators.
        /// </summary>
        public string BuildDataFilter(QueryFilter filter)
        {
            object value1 = filter.Value.Value1 != null ? PostgreSQLHelper.converDataType(filter.DataType, filter.Value.Value1) : null;
            object value2 = filter.Value.Value2 != null ? PostgreSQLHelper.converDataType(filter.DataType, filter.Value.Value2) : null;
            object parameter1 = !filter.IsQueryParameter ? value1 : filter.ParameterName.Parameter1;
            object parameter2 = !filter.IsQueryParameter ? value2 : filter.ParameterName.Parameter2;
            // Between and Not Between write both values joined by AND, giving for example
            // ("s"."t"."Price" Between 10 AND 20); every other operator uses only the first value.
            object filterValue = filter.Operator == "Between" || filter.Operator == "Not Between" ? parameter1 + " AND " + parameter2 : parameter1;
            string filterCondition = "(\"" + GetSchemaName(filter.TableInfo) + "\".\"" + GetTableName(filter.TableInfo) + "\".\"" + EscapeIdentifier(filter.Name) + "\"" + " " + GetValidOperator(filter.Operator, FilterOperators) + " " + filterValue + ")";
            return filterCondition;
        }

        /// <summary>
        /// Builds a text condition. Only Starts With, Ends With, Contains, Not Contains and =
        /// produce one; any other operator returns an empty string, which BuildWhereClause drops.
        /// </summary>
        public string BuildStringFilter(QueryFilter filter)
        {
            string value = (string)filter.Value.Value1;
            string filterValue = !filter.IsQueryParameter ? "'" + EscapeLiteral(value) + "'" : filter.ParameterName.Parameter1;
            // filterName lacks the quote before the schema and after the column; each use below
            // adds both, giving "s"."t"."c".
            string filterName = this.GetSchemaName(filter.TableInfo) + "\"" + "." + "\"" + this.GetTableName(filter.TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(filter.Name);
            if (filter.Operator == "Starts With" || filter.Operator == "Ends With")
            {
                // Starts With compares the first LENGTH(value) characters with the value. Ends
                // With compares the last characters after RTRIM strips trailing spaces. Both also
                // require the column to be non-empty and not NULL.
                string filterCondition = filter.Operator == "Starts With" ? "LEFT(\"" + filterName + "\", LENGTH(" + filterValue + "))" : "RIGHT(RTRIM(\"" + filterName + "\"), LENGTH(" + filterValue + " ))";
                return "((((CASE WHEN LENGTH( " + filterValue + " ) >= 0 THEN " + filterCondition + " ELSE NULL END) = " + filterValue + " ) AND (\"" + filterName + "\" <> '' )) AND (NOT(\"" + filterName + "\" IS NULL)))";
            }
            else if (filter.Operator == "Contains")
            {
                // Contains holds when POSITION finds the value at a non-zero position; empty and
                // NULL columns are excluded, as in the prefix and suffix checks.
                return "(((POSITION( " + filterValue + " IN \"" + filterName + "\") != 0) AND (\"" + filterName + "\" <> '' )) AND (NOT(\"" + filterName + "\" IS NULL)))";
            }
            else if (filter.Operator == "Not Contains")
            {
                // Not Contains negates only the POSITION test, so empty and NULL columns still do
                // not match.
                return "((NOT(POSITION( " + filterValue + " IN \"" + filterName + "\") != 0) AND (\"" + filterName + "\" <> '' )) AND (NOT(\"" + filterName + "\" IS NULL)))";
            }
            else if (filter.Operator == "=")
            {
                return "(\"" + filterName + "\" " + filter.Operator + " " + filterValue + ")";
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a condition on a uuid column. Pattern operators cast the column to text and use
        /// ILIKE, which ignores case; = compares the column directly with the value cast to uuid. A
        /// null Value gives the literal ''.
        /// </summary>
        public string BuildGuidFilter(QueryFilter filter)
        {
            string value = (string)filter.Value?.Value1;
            string filterName = "\"" + GetSchemaName(filter.TableInfo) + "\".\"" + this.GetTableName(filter.TableInfo) + "\".\"" + EscapeIdentifier(filter.Name) + "\"";
            string filterValue = !filter.IsQueryParameter ? "'" + EscapeLiteral(value) + "'" : filter.ParameterName.Parameter1;
            string exp = filterName + "::text";
            switch (filter.Operator)
            {
                case "Starts With":
                    // PostgreSQL binds || tighter than ILIKE, so the pattern is concatenated
                    // before matching: the value 'ab' gives ILIKE 'ab%'.
                    return "( " + exp + " ILIKE " + filterValue + " || '%')";
                case "Ends With":
                    return "( " + exp + " ILIKE '%' || " + filterValue + ")";
                case "Contains":
                    return "( " + exp + " ILIKE '%' || " + filterValue + " || '%')";
                case "Not Contains":
                    return "( " + exp + " NOT ILIKE '%' || " + filterValue + " || '%')";
                case "=":
                    return "(" + filterName + " = " + filterValue + "::uuid)";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Works like BuildDataFilter, but wraps each converted literal in single quotes so
        /// PostgreSQL reads it as a date or time string. Parameter names are written without
        /// quotes.
        /// </summary>
        public string BuildDateFilter(QueryFilter filter)
        {
            object value1 = filter.Value.Value1 != null ? "'" + PostgreSQLHelper.converDataType(filter.DataType, filter.Value.Value1) + "'" : null;
            object value2 = filter.Value.Value2 != null ? "'" + PostgreSQLHelper.converDataType(filter.DataType, filter.Value.Value2) + "'" : null;
            object parameter1 = !filter.IsQueryParameter ? value1 : filter.ParameterName.Parameter1;
            object parameter2 = !filter.IsQueryParameter ? value2 : filter.ParameterName.Parameter2;
            object filterValue = filter.Operator == "Between" || filter.Operator == "Not Between" ? parameter1 + " AND " + parameter2 : parameter1;

            string filterCondition = "(\"" + GetSchemaName(filter.TableInfo) + "\".\"" + GetTableName(filter.TableInfo) + "\".\"" + EscapeIdentifier(filter.Name) + "\"" + " " + GetValidOperator(filter.Operator, FilterOperators) + " " + filterValue + ")";
            return filterCondition;
        }

        /// <summary>
        /// Builds a boolean condition from up to two values, whose text is compared exactly with
        /// True, False and NULL. Order matters. NULL alone gives IS NULL; True or False alone gives
        /// an IN or = test; True then False gives IN with both. NULL then True or False gives IS
        /// NULL or that value. Any other combination, such as False then True, returns an empty
        /// string, and the filter is dropped.
        /// </summary>
        public string BuildBoolFilter(QueryFilter filter)
        {
            string value1 = filter.Value.Value1 != null ? filter.Value.Value1.ToString() : null;
            string value2 = filter.Value.Value2 != null ? filter.Value.Value2.ToString() : null;
            string filterValue1 = !filter.IsQueryParameter ? "'" + value1 + "'" : filter.ParameterName.Parameter1;
            string filterValue2 = !filter.IsQueryParameter ? "'" + value2 + "'" : filter.ParameterName.Parameter2;
            string filterName = this.GetSchemaName(filter.TableInfo) + "\"" + "." + "\"" + this.GetTableName(filter.TableInfo) + "\"" + "." + "\"" + EscapeIdentifier(filter.Name);
            if (!string.IsNullOrEmpty(value1) && value1 == "NULL" && string.IsNullOrEmpty(value2))
            {
                return "(\"" + filterName + "\" IS NULL)";
            }

            if (string.IsNullOrEmpty(value2) && !string.IsNullOrEmpty(value1))
            {
                if (value1 == "True" || value1 == "False")
                {
                    // With a query parameter, the column is compared with = against the parameter
                    // name. Otherwise the quoted text form is used, which PostgreSQL accepts as a
                    // boolean literal.
                    return "(\"" + filterName + "\" " + (!filter.IsQueryParameter ? "IN (" + filterValue1 + "))" : " =  " + filter.ParameterName.Parameter1 + " )");
                }
            }
            else if (!string.IsNullOrEmpty(value1) && value1 == "True" && !string.IsNullOrEmpty(value2) && value2 == "False")
            {
                return "(\"" + filterName + "\" IN ( " + filterValue1 + " , " + filterValue2 + " ))";
            }
            else if (!string.IsNullOrEmpty(value1) && value1 == "NULL" && !string.IsNullOrEmpty(value2))
            {
                if (value2 == "True" || value2 == "False")
                {
                    // The OR sits inside the outer parentheses, so the connectors BuildWhereClause
                    // adds cannot split it.
                    return "(\"" + filterName + "\" IS NULL or \"" + filterName + "\" " + (!filter.IsQueryParameter ? " IN (" + filterValue2 + "))" : " = " + filterValue2 + ")");
                }
            }

            return string.Empty;
        }
    }
}
