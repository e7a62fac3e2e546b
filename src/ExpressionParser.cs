/*
 * Rewrites an expression written with function calls such as abs(x), dateadd(...) or if(...) into
 * PostgreSQL SQL text by string surgery, without building a syntax tree. ParseExpression runs four
 * passes in a fixed order: date, number, string, then conditional. Each pass finds every call of a
 * name, starting from the last occurrence, cuts the bracketed arguments out with
 * GetFunctionEndIndex and GetParameters, rebuilds them, and puts a random placeholder code where
 * the name was. The code-to-text map codeReplacements and the error list expErrors are shared by
 * all passes and reset at the start of each ParseExpression call. Only after every pass are the
 * placeholders swapped for SQL names or, for if, isnull and isnotnull, for whole CASE expressions.
 */
using BoldReports.RDL.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoldReports.Data.PostgreSQL
{
    /// <summary>
    /// An instance can be reused for many expressions one after another, because ParseExpression
    /// clears the per-call state while the Random used for codes lives as long as the instance.
    /// </summary>
    internal class ExpressionParser
    {
        /// <summary>
        /// Working text that every pass reads and rewrites; between the passes and the final
        /// replacement loop it holds placeholder codes in place of function names.
        /// </summary>
        private string expression;
        /// <summary>
        /// Maps each placeholder code to the text it finally becomes. For renamed functions the
        /// value is only the upper-cased SQL name, and the rebuilt arguments stay in the expression
        /// inside brackets. For if, isnull and isnotnull the value is the whole CASE text, which
        /// can itself contain codes from earlier passes.
        /// </summary>
        private Dictionary<string, string> codeReplacements;
        /// <summary>
        /// Filled by the Get*Exp builders on wrong argument counts or unsupported date parts. A new
        /// list is made on each ParseExpression call, so a list taken earlier from GetParserErrors
        /// is not changed by later parses.
        /// </summary>
        private List<string> expErrors;
        /// <summary>
        /// Supplies the five random characters of each placeholder code made by GetExpCode.
        /// </summary>
        private Random random;

        public ExpressionParser()
        {
            // ParseExpression replaces both collections anyway, so these only matter for a
            // GetParserErrors call made before the first parse, which then returns an empty list.
            this.codeReplacements = new Dictionary<string, string>();
            this.expErrors = new List<string>();
            this.random = new Random();
        }

        /// <summary>
        /// Translates one expression and returns the SQL text. Argument errors do not stop
        /// translation: text is still returned, and the problems are read afterwards through
        /// GetParserErrors. Unbalanced brackets after a recognised function name throw instead.
        /// Fields hold per-call state, so one instance must not parse two expressions at the same
        /// time.
        /// </summary>
        public string ParseExpression(string exp)
        {
            this.expression = exp;
            this.expErrors = new List<string>();
            this.codeReplacements = new Dictionary<string, string>();
            // Pass order matters. The date pass turns today( into a code before day( is searched,
            // so day( is not found inside today(. An if moves its whole call, arguments included,
            // into a stored CASE value, so any function inside those arguments must already be a
            // code before ParseCondExp runs.
            this.ParseDateExp();
            this.ParseNumExp();
            this.ParseStrExp();
            this.ParseCondExp();
            // Condition codes are stored last, and their CASE text can hold codes from earlier
            // passes, so they must be expanded before those inner codes. Walking the entries in
            // reverse enumeration order gives that when the dictionary enumerates in insertion
            // order. Example for if(isnull(x), abs(y), 0): the abs code A is stored first, then
            // the isnull code B, then the if code C. C is expanded first and leaves B and A( y) in
            // the text for the later entries to rename.
            foreach (KeyValuePair<string, string> fn in this.codeReplacements.Reverse())
            {
                if (fn.Value != null)
                {
                    // One code can stand at many places, because the number pass, the string pass
                    // and ifnull give every call of a name the same code; Replace rewrites all of
                    // them at once.
                    this.expression = this.expression.Replace(fn.Key, fn.Value);
                }
            }

            return this.expression;
        }

        /// <summary>
        /// Returns the list for the most recent ParseExpression call; it is empty when every
        /// argument count and date part was accepted.
        /// </summary>
        public List<string> GetParserErrors()
        {
            return this.expErrors;
        }

        /// <summary>
        /// Each name is handled only when it is present, ignoring case. acos, asin and atan come
        /// before cos, sin and tan: once a call is renamed to a code that ends in @ and is followed
        /// by (, the shorter name is no longer a substring of it.
        /// </summary>
        private void ParseNumExp()
        {
            if (this.expression.Contains("abs(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "abs(");
            }

            if (this.expression.Contains("acos(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "acos(");
            }

            if (this.expression.Contains("asin(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "asin(");
            }

            if (this.expression.Contains("atan(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "atan(");
            }

            if (this.expression.Contains("cos(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "cos(");
            }

            if (this.expression.Contains("degrees(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "degrees(");
            }

            if (this.expression.Contains("exp(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "exp(");
            }

            if (this.expression.Contains("log(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "log(");
            }

            if (this.expression.Contains("pi(", StringComparison.OrdinalIgnoreCase))
            {
                // pi() has empty brackets, so GetParameters returns null and GetNumberExp accepts
                // it, giving PI().
                this.expression = this.ParseNumberExp(this.expression, "pi(");
            }

            if (this.expression.Contains("power(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "power(");
            }

            if (this.expression.Contains("radians(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "radians(");
            }

            if (this.expression.Contains("round(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "round(");
            }

            if (this.expression.Contains("sign(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "sign(");
            }

            if (this.expression.Contains("sin(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "sin(");
            }

            if (this.expression.Contains("sqrt(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "sqrt(");
            }

            if (this.expression.Contains("tan(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseNumberExp(this.expression, "tan(");
            }
        }

        /// <summary>
        /// Every call of one function shares one code, stored before the loop with the upper-cased
        /// SQL name. Each round rewrites the last remaining call, so in abs(abs(x)) the inner call
        /// is rewritten first and the outer call's argument already holds the code. A rewritten
        /// call no longer matches the search, and that is what ends the loop.
        /// </summary>
        private string ParseNumberExp(string expression, string func)
        {
            string expCode = this.GetExpCode();
            string funcName = this.TrimEnd(func, "(");
            int funcStart = 0;
            string exp = expression;
            // Stored once for the pass; the final Replace in ParseExpression turns every
            // occurrence of this code into the name.
            this.UpdateKeyVal(expCode, this.UpdateNumberFuncName(funcName).ToUpper());
            do
            {
                // The search is on lower-cased text, so ABS( matches as well as abs(.
                funcStart = exp.ToLower().LastIndexOf(func);
                if (funcStart != -1)
                {
                    // Worked example for x + abs(y): funcStart is 4 and startIndex is 8.
                    // GetFunctionEndIndex returns 10, one past the closing bracket. The length
                    // passed to GetParameters is 10 - 8 - 1 = 1, the text y.
                    int startIndex = funcStart + func.Length;
                    int funcEnd = this.GetFunctionEndIndex(startIndex, exp);
                    List<string> parameters = this.GetParameters(exp, startIndex, funcEnd - startIndex - 1);
                    // The call becomes code, bracket, rebuilt arguments, bracket, so only the name
                    // changes later. On a wrong argument count the middle is empty and an error is
                    // recorded, giving for example ABS().
                    string first = exp.Substring(0, funcStart) + expCode + "(";
                    string middle = this.GetNumberExp(funcName, parameters);
                    string last = ")" + exp.Substring(funcEnd);
                    exp = first + middle + last;
                }
            }
            while (funcStart != -1);

            return exp;
        }

        /// <summary>
        /// today( is handled before day( so that day( is not found inside it. The longer date names
        /// come first for the same reason, since a renamed call no longer contains its name.
        /// </summary>
        private void ParseDateExp()
        {
            if (this.expression.Contains("dateadd(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "dateadd(");
            }

            if (this.expression.Contains("datesub(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "datesub(");
            }

            if (this.expression.Contains("datename(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "datename(");
            }

            if (this.expression.Contains("datepart(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "datepart(");
            }

            if (this.expression.Contains("datediff(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "datediff(");
            }

            if (this.expression.Contains("today(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "today(");
            }

            if (this.expression.Contains("day(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "day(");
            }

            if (this.expression.Contains("hour(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "hour(");
            }

            if (this.expression.Contains("minute(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "minute(");
            }

            if (this.expression.Contains("month(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "month(");
            }

            if (this.expression.Contains("now(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "now(");
            }

            if (this.expression.Contains("year(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseDateTimeExp(this.expression, "year(");
            }
        }

        /// <summary>
        /// Same scheme as ParseNumberExp for date functions, except that each call has its own code
        /// and GetDateExp may reorder the arguments or change the SQL name stored under it.
        /// </summary>
        private string ParseDateTimeExp(string expression, string func)
        {
            string funcName = this.TrimEnd(func, "(");
            int funcStart = 0;
            string exp = expression;

            do
            {
                funcStart = exp.ToLower().LastIndexOf(func);
                if (funcStart != -1)
                {
                    // Each call gets its own code, since datename may store a different SQL name
                    // for each call.
                    string expCode = this.GetExpCode();
                    // dateadd and datesub store an empty name, so their code vanishes and only the
                    // bracketed arithmetic remains. datediff, datepart and the single-part
                    // functions store DATE_PART, and datename stores TO_CHAR until GetDateExp
                    // changes it.
                    this.UpdateKeyVal(expCode, this.UpdateDateFuncName(funcName).ToUpper());
                    int startIndex = funcStart + func.Length;
                    int funcEnd = this.GetFunctionEndIndex(startIndex, exp);
                    List<string> parameters = this.GetParameters(exp, startIndex, funcEnd - startIndex - 1);
                    // today is written without brackets: its code stands alone and becomes
                    // CURRENT_DATE, and anything between its brackets is dropped. Every other date
                    // name keeps the code( ... ) form.
                    string first = funcName == "today" ? exp.Substring(0, funcStart) + expCode : exp.Substring(0, funcStart) + expCode + "(";
                    // now has no case in GetDateExp, so the middle is empty and the call becomes
                    // NOW().
                    string middle = this.GetDateExp(funcName, parameters, expCode);
                    string last = funcName == "today" ? exp.Substring(funcEnd) : ")" + exp.Substring(funcEnd);
                    exp = first + middle + last;
                }
            }
            while (funcStart != -1);

            return exp;
        }

        /// <summary>
        /// ifnull runs before if because an if moves its whole call, arguments included, into its
        /// stored CASE text, where a later ifnull pass could not find it.
        /// </summary>
        private void ParseCondExp()
        {
            if (this.expression.Contains("ifnull(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseConditionalExp(this.expression, "ifnull(");
            }

            // if( is not a substring of ifnull(, and ifnull calls are already codes by now.
            if (this.expression.Contains("if(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseConditionalExp(this.expression, "if(");
            }

            if (this.expression.Contains("isnull(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseConditionalExp(this.expression, "isnull(");
            }

            // isnull( is not a substring of isnotnull(, so the two passes never match each other's
            // calls.
            if (this.expression.Contains("isnotnull(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseConditionalExp(this.expression, "isnotnull(");
            }
        }

        /// <summary>
        /// Produces two shapes of output. ifnull keeps the code( args ) form with one shared code.
        /// if, isnull and isnotnull replace the entire call, name and brackets, with a fresh code
        /// whose stored value is the finished CASE expression. The method is also called on a
        /// single if argument for isnull( and isnotnull(; it then rewrites that argument's text and
        /// stores into the same codeReplacements.
        /// </summary>
        private string ParseConditionalExp(string expression, string func)
        {
            string funcName = this.TrimEnd(func, "(");
            int funcStart = 0;
            string exp = expression;
            if (funcName == "ifnull")
            {
                exp = this.ParseIFNullExp(expression, func);
            }
            else
            {
                do
                {
                    // In if(a, if(b, c, d), e) the last match is the inner if, so it becomes a
                    // code first and the outer call sees that code as its second argument.
                    funcStart = exp.ToLower().LastIndexOf(func);
                    if (funcStart != -1)
                    {
                        // A fresh code per call, since each call stores different CASE text under
                        // its code.
                        string expCode = this.GetExpCode();
                        int startIndex = funcStart + func.Length;
                        int funcEnd = this.GetFunctionEndIndex(startIndex, exp);
                        List<string> parameters = this.GetParameters(exp, startIndex, funcEnd - startIndex - 1);
                        // The isnull and isnotnull passes run after this one and cannot reach into
                        // the cut text, so an if's arguments get them here.
                        parameters = funcName == "if" ? parameters?.ConvertAll(parameter => this.ParseConditionalExp(this.ParseConditionalExp(parameter, "isnull("), "isnotnull(")) : parameters;
                        // Nothing of the call is left but the code, so the text after funcEnd is
                        // joined directly. If GetCondExp rejected the arguments it returns an
                        // empty string, and the call disappears from the output.
                        string first = exp.Substring(0, funcStart) + expCode;
                        string last = exp.Substring(funcEnd);
                        this.codeReplacements[expCode] = this.GetCondExp(funcName, parameters);
                        exp = first + last;
                    }
                }
                while (funcStart != -1);
            }

            return exp;
        }

        /// <summary>
        /// Works like ParseNumberExp with one shared code whose name is COALESCE. The two arguments
        /// are rejoined with a comma, so ifnull(a, b) becomes COALESCE(a, b).
        /// </summary>
        private string ParseIFNullExp(string expression, string func)
        {
            string expCode = this.GetExpCode();
            string funcName = this.TrimEnd(func, "(");
            int funcStart = 0;
            string exp = expression;
            this.UpdateKeyVal(expCode, this.UpdateCondFuncName(funcName).ToUpper());
            do
            {
                funcStart = exp.ToLower().LastIndexOf(func);
                if (funcStart != -1)
                {
                    int startIndex = funcStart + func.Length;
                    int funcEnd = this.GetFunctionEndIndex(startIndex, exp);
                    List<string> parameters = this.GetParameters(exp, startIndex, funcEnd - startIndex - 1);
                    string first = exp.Substring(0, funcStart) + expCode + "(";
                    string middle = this.GetCondExp(funcName, parameters);
                    string last = ")" + exp.Substring(funcEnd);
                    exp = first + middle + last;
                }
            }
            while (funcStart != -1);

            return exp;
        }

        /// <summary>
        /// Builds the LIKE operand for contains, startswith and endswith. If the trimmed argument
        /// holds a quote, every quote is removed and the rest is wrapped with % where the function
        /// needs it. For example ' ab' in quotes gives '%ab%' for contains, 'ab%' for startswith
        /// and '%ab' for endswith. An argument without quotes, such as a column name, comes back
        /// trimmed with no wildcards. An argument made only of quotes, such as '', comes back as
        /// written.
        /// </summary>
        private string CustomizeSingleQuoteValues(string funcName, string paramStr)
        {
            string finalparamstringVal = paramStr;
            string paramstringVal = string.Empty;
            string finalParamVal = null;
            finalparamstringVal = finalparamstringVal.Trim();
            if (finalparamstringVal.Contains('\''))
            {
                for (int i = 0; i < finalparamstringVal.Length; i++)
                {
                    if (finalparamstringVal[i] != '\'')
                    {
                        paramstringVal += finalparamstringVal[i];
                    }
                }
            }
            // paramstringVal is still empty when no quote was found, because the stripping loop
            // only runs when one is present.
            if (paramstringVal.Length > 0)
            {
                switch (funcName)
                {
                    case "contains":
                        finalParamVal = "'%" + paramstringVal + "%'";
                        break;
                    case "startswith":
                        finalParamVal = "'" + paramstringVal + "%'";
                        break;
                    case "endswith":
                        finalParamVal = "'%" + paramstringVal + "'";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                finalParamVal = finalparamstringVal;
            }
            return finalParamVal;
        }

        /// <summary>
        /// None of these names is a substring of another, so the order here only sets the order in
        /// which codes are added.
        /// </summary>
        private void ParseStrExp()
        {
            if (this.expression.Contains("char(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "char(");
            }

            if (this.expression.Contains("concat(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "concat(");
            }

            if (this.expression.Contains("contains(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "contains(");
            }

            if (this.expression.Contains("endswith(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "endswith(");
            }

            if (this.expression.Contains("left(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "left(");
            }

            if (this.expression.Contains("len(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "len(");
            }

            if (this.expression.Contains("lower(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "lower(");
            }

            if (this.expression.Contains("ltrim(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "ltrim(");
            }

            if (this.expression.Contains("max(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "max(");
            }

            if (this.expression.Contains("min(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "min(");
            }

            if (this.expression.Contains("right(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "right(");
            }

            if (this.expression.Contains("rtrim(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "rtrim(");
            }

            if (this.expression.Contains("startswith(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "startswith(");
            }

            if (this.expression.Contains("upper(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "upper(");
            }

            if (this.expression.Contains("substr(", StringComparison.OrdinalIgnoreCase))
            {
                this.expression = this.ParseStringExp(this.expression, "substr(");
            }
        }

        /// <summary>
        /// Same loop as ParseNumberExp with one shared code per name; GetStringExp supplies the
        /// text between the brackets.
        /// </summary>
        private string ParseStringExp(string expression, string func)
        {
            string expCode = this.GetExpCode();
            string funcName = this.TrimEnd(func, "(");
            int funcStart = 0;
            string exp = expression;
            this.UpdateKeyVal(expCode, this.UpdateStringFuncName(funcName).ToUpper());
            do
            {
                funcStart = exp.ToLower().LastIndexOf(func);
                if (funcStart != -1)
                {
                    int startIndex = funcStart + func.Length;
                    int funcEnd = this.GetFunctionEndIndex(startIndex, exp);
                    List<string> parameters = this.GetParameters(exp, startIndex, funcEnd - startIndex - 1);
                    string first = exp.Substring(0, funcStart) + expCode + "(";
                    string middle = this.GetStringExp(funcName, parameters);
                    string last = ")" + exp.Substring(funcEnd);
                    exp = first + middle + last;
                }
            }
            while (funcStart != -1);

            return exp;
        }

        /// <summary>
        /// Splits the text between a call's brackets into arguments at commas that are inside
        /// neither nested brackets nor single quotes. The third argument is a length, not an end
        /// index: callers pass funcEnd - startIndex - 1, which leaves out the closing bracket.
        /// Empty brackets return null, not an empty list. Arguments are not trimmed. Example: a,
        /// f(b,1), 'x,y' gives a, then f(b,1) and 'x,y' each with a leading space.
        /// </summary>
        private List<string> GetParameters(string expression, int startIndex, int endIndex)
        {
            string str = expression.Substring(startIndex, endIndex);
            if (str.Length == 0)
            {
                return null;
            }

            int parenthesisCount = 0;
            bool isInsideStringQuotes = false;
            int i = 0;
            int prevParamEnd = 0;
            List<string> paramList = new List<string>();
            for (; i < str.Length; i++)
            {
                if (!isInsideStringQuotes && str[i] == ')')
                {
                    parenthesisCount--;
                }

                if (!isInsideStringQuotes && str[i] == '(')
                {
                    parenthesisCount++;
                }

                if (str[i] == '\'')
                {
                    // A quote preceded by a backslash neither opens nor closes a quoted run;
                    // brackets and commas inside a quoted run are not counted.
                    if (i == 0 || str[i - 1] != '\\')
                    {
                        isInsideStringQuotes = !isInsideStringQuotes;
                    }
                }

                if (!isInsideStringQuotes && parenthesisCount == 0 && str[i] == ',')
                {
                    paramList.Add(str.Substring(prevParamEnd, i - prevParamEnd));
                    prevParamEnd = i + 1;
                }
            }

            // The text after the last top-level comma is always added, so a list ending in a comma
            // yields a final empty argument.
            paramList.Add(str.Substring(prevParamEnd, i - prevParamEnd));
            return paramList;
        }

        /// <summary>
        /// Starts just after an opening bracket with depth one and scans until the depth reaches
        /// zero. It returns the index one past the matching closing bracket; for abs(f(x)) with
        /// start 4 it returns 9. Brackets inside single-quoted text are not counted. Running off
        /// the end first throws an Exception with the message Invalid Expression, which
        /// ParseExpression does not catch.
        /// </summary>
        private int GetFunctionEndIndex(int startIndex, string expression)
        {
            int funcEnd = startIndex;
            int parenthesisCount = 1;
            bool isInsideStringQuotes = false;
            while (parenthesisCount > 0)
            {
                if (funcEnd >= expression.Length)
                {
                    throw new Exception("Invalid Expression");
                }

                if (!isInsideStringQuotes && expression[funcEnd] == ')')
                {
                    parenthesisCount--;
                }

                if (!isInsideStringQuotes && expression[funcEnd] == '(')
                {
                    parenthesisCount++;
                }

                if (expression[funcEnd] == '\'')
                {
                    if (funcEnd == 0 || expression[funcEnd - 1] != '\\')
                    {
                        isInsideStringQuotes = !isInsideStringQuotes;
                    }
                }

                funcEnd++;
            }

            return funcEnd;
        }

        /// <summary>
        /// A code is @, five characters from the 62 letters and digits, then @, seven characters in
        /// all. The closing @ means a code followed by a bracket never ends in letter-bracket, so
        /// the lower-cased searches cannot match a function name at a code.
        /// </summary>
        private string GetExpCode()
        {
            string str = string.Empty;
            string sourceChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            for (int i = 0; i < 5; i++)
            {
                str += sourceChars[this.random.Next(sourceChars.Length)];
            }

            return "@" + str + "@";
        }

        /// <summary>
        /// Returns the text before the last occurrence of find, so abs( gives abs. The index is
        /// taken on the untrimmed text; every name passed here has no surrounding spaces, so
        /// trimming changes nothing.
        /// </summary>
        private string TrimEnd(string source, string find)
        {
            int index = source.LastIndexOf(find);
            if (index == -1)
            {
                return source;
            }

            return source.Trim().Substring(0, index);
        }

        /// <summary>
        /// Adds or overwrites, so storing under an existing code replaces the earlier value instead
        /// of throwing as Dictionary.Add would.
        /// </summary>
        private void UpdateKeyVal(string key, string val)
        {
            if (this.codeReplacements.ContainsKey(key))
            {
                this.codeReplacements[key] = val;
            }
            else
            {
                this.codeReplacements.Add(key, val);
            }
        }

        /// <summary>
        /// Removes one pair of enclosing single quotes, so quoted day and plain day both give day;
        /// text that does not both start and end with a quote is returned as is.
        /// </summary>
        private string FormatQuotedString(string val)
        {
            string formattedVal = string.Empty;
            if (val.IndexOf("'") == 0 && val.LastIndexOf("'") == val.Length - 1)
            {
                formattedVal = val.Substring(1, val.Length - 2);
            }
            else
            {
                formattedVal = val;
            }

            return formattedVal;
        }

        /// <summary>
        /// Number functions keep their names; the caller upper-cases them, so abs becomes ABS.
        /// </summary>
        private string UpdateNumberFuncName(string funcName)
        {
            return funcName;
        }

        /// <summary>
        /// An empty name makes the code vanish and leaves only the bracketed text from
        /// GetStringExp. contains(a, 'b') ends as (CASE WHEN ... END), and max(x) as just (x). len
        /// becomes LENGTH and substr becomes SUBSTRING; other names pass through and are
        /// upper-cased by the caller.
        /// </summary>
        private string UpdateStringFuncName(string funcName)
        {
            string newFuncName = string.Empty;
            switch (funcName)
            {
                case "len":
                    {
                        newFuncName = "length";
                        break;
                    }

                case "contains":
                case "endswith":
                case "startswith":
                case "max":
                case "min":
                case "char":
                    {
                        newFuncName = string.Empty;
                        break;
                    }

                case "substr":
                    {
                        newFuncName = "substring";
                        break;
                    }

                default:
                    {
                        newFuncName = funcName;
                        break;
                    }
            }

            return newFuncName;
        }

        /// <summary>
        /// dateadd and datesub get an empty name, so only their bracketed arithmetic remains. The
        /// part functions map to date_part, and today maps to CURRENT_DATE, used without brackets.
        /// Unlisted names such as now pass through and are upper-cased by the caller.
        /// </summary>
        private string UpdateDateFuncName(string funcName)
        {
            string newFuncName = string.Empty;
            switch (funcName)
            {
                case "dateadd":
                case "datesub":
                    {
                        newFuncName = string.Empty;
                        break;
                    }

                case "datename":
                    {
                        newFuncName = "to_char";
                        break;
                    }

                case "datediff":
                case "datepart":
                case "day":
                case "month":
                case "year":
                case "week":
                case "hour":
                case "minute":
                    {
                        newFuncName = "date_part";
                        break;
                    }

                case "today":
                    {
                        newFuncName = "CURRENT_DATE";
                        break;
                    }

                default:
                    {
                        newFuncName = funcName;
                        break;
                    }
            }

            return newFuncName;
        }

        /// <summary>
        /// Only ifnull is renamed, to coalesce; ParseIFNullExp is its only caller.
        /// </summary>
        private string UpdateCondFuncName(string funcName)
        {
            string newFuncName = string.Empty;
            if (funcName == "ifnull")
            {
                newFuncName = "coalesce";
            }
            else
            {
                newFuncName = funcName;
            }

            return newFuncName;
        }

        /// <summary>
        /// Rebuilds the text between the brackets from the split arguments and checks their count.
        /// pi takes none, power two, round one or two, and every other listed name exactly one.
        /// Arguments are joined with commas as they are, untrimmed. On a wrong count an error is
        /// recorded and an empty string returned, so the call is still written with empty brackets.
        /// </summary>
        private string GetNumberExp(string funcName, List<string> parameters)
        {
            string exp = string.Empty;
            switch (funcName)
            {
                case "pi":
                    {
                        // pi is accepted only with empty brackets; anything inside records an
                        // error and is dropped, still giving PI().
                        if (parameters == null || parameters.Count <= 0)
                        {
                            break;
                        }

                        this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");

                        break;
                    }

                case "abs":
                case "acos":
                case "asin":
                case "atan":
                case "cos":
                case "degrees":
                case "exp":
                case "log":
                case "radians":
                case "sign":
                case "sin":
                case "sqrt":
                case "tan":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            exp += parameters[0];
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "power":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            exp = exp + parameters[0] + "," + parameters[1];
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "round":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            exp += parameters[0];
                        }
                        else if (parameters != null && parameters.Count == 2)
                        {
                            exp = exp + parameters[0] + "," + parameters[1];
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }
            }

            return exp;
        }

        /// <summary>
        /// Checks argument counts and builds the bracket contents for string functions. char, len,
        /// lower, ltrim, rtrim, upper, max and min take one argument. left, right, contains,
        /// endswith and startswith take two, substr takes three, and concat takes two or more. On a
        /// wrong count an error is recorded and the brackets stay empty.
        /// </summary>
        private string GetStringExp(string funcName, List<string> parameters)
        {
            string exp = string.Empty;
            switch (funcName)
            {
                case "char":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            // A code of 0 becomes NULL instead of CHR(0); the argument text is
                            // written twice, once for the test and once for CHR.
                            exp = exp + "CASE WHEN  CAST(" + parameters[0] + " AS INT) = 0 THEN NULL ELSE CHR(CAST(" + parameters[0] + " AS INT)) END";
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "len":
                case "lower":
                case "ltrim":
                case "rtrim":
                case "upper":
                case "max":
                case "min":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            exp += parameters[0].Trim();
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "left":
                case "right":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            exp = exp + parameters[0].Trim() + "," + parameters[1].Trim();
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "concat":
                    {
                        // Joins the trimmed arguments with commas, leaving none after the last, so
                        // concat(a, b, c) gives CONCAT(a,b,c).
                        bool addComma = true;
                        if (parameters != null && parameters.Count > 1)
                        {
                            for (int i = 0; i < parameters.Count; i++)
                            {
                                if (i == parameters.Count - 1)
                                {
                                    addComma = false;
                                }

                                if (addComma)
                                {
                                    exp = exp + parameters[i].Trim() + ",";
                                }
                                else
                                {
                                    exp += parameters[i].Trim();
                                }
                            }
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "contains":
                case "endswith":
                    {
                        // Only the second argument becomes a LIKE pattern, and the first is copied
                        // untrimmed. contains(Name, 'ab') gives CASE WHEN Name LIKE '%ab%' THEN
                        // 'true' ELSE 'false' END, where the result is the strings 'true' and
                        // 'false', not booleans.
                        if (parameters != null && parameters.Count == 2)
                        {
                            string paramVal = this.CustomizeSingleQuoteValues(funcName, parameters[1]);
                            exp = exp + "CASE WHEN " + parameters[0] + " LIKE " + paramVal + " THEN 'true' ELSE 'false' END";
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "startswith":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            // Both arguments pass through CustomizeSingleQuoteValues, so a quoted
                            // first argument is turned into a pattern too, while an unquoted
                            // column name passes unchanged.
                            string value1 = this.CustomizeSingleQuoteValues(funcName, parameters[0]);
                            string value2 = this.CustomizeSingleQuoteValues(funcName, parameters[1]);
                            exp = exp + "CASE WHEN " + value1 + " LIKE " + value2 + " THEN 'true' ELSE 'false' END";
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }

                case "substr":
                    {
                        if (parameters != null && parameters.Count == 3)
                        {
                            // With the name mapped to SUBSTRING, substr(s, 2, 3) becomes
                            // SUBSTRING(s,2,3).
                            exp = exp + parameters[0].Trim() + "," + parameters[1].Trim() + "," + parameters[2].Trim();
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in " + funcName + " Expression");
                        }

                        break;
                    }
            }

            return exp;
        }

        /// <summary>
        /// Builds the bracket contents for each date function and, for datename, can change the SQL
        /// name stored under expCode. Example: dateadd(day, 3, d) splits into day, 3 and d and
        /// gives roughly (d + 3 :: INT * interval '1' day). The empty name for dateadd leaves only
        /// the brackets, and datesub uses - instead of +.
        /// </summary>
        private string GetDateExp(string funcName, List<string> parameters, string expCode)
        {
            string exp = string.Empty;
            switch (funcName)
            {
                case "dateadd":
                case "datesub":
                    {
                        if (parameters != null && parameters.Count == 3)
                        {
                            bool isDateAdd = funcName == "dateadd";
                            exp = exp + parameters[2] + (isDateAdd ? " + " : " - ") + parameters[1] + " :: INT * interval '1' " + parameters[0];
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }

                case "datediff":
                    {
                        if (parameters != null && parameters.Count == 3)
                        {
                            // datediff(day, a, b) becomes DATE_PART('day', a :: timestamp - b ::
                            // timestamp). The first argument is wrapped in quotes as written, and
                            // the third argument is subtracted from the second.
                            exp = exp + "'" + parameters[0] + "', " + parameters[1] + " :: timestamp - " + parameters[2] + " :: timestamp";
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }

                case "datename":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            string expVal = string.Empty;
                            // The part is matched after lower-casing, quoted or not. month and day
                            // give TO_CHAR(d , 'month'), a to_char format pattern. year gives
                            // DATE_PART('year' , d). Any other part records an error.
                            switch (parameters[0].ToLower())
                            {
                                case "month":
                                case "'month'":
                                case "day":
                                case "'day'":
                                    {
                                        exp += parameters[1] + " , '" + this.FormatQuotedString(parameters[0]) + "'";
                                        expVal = "TO_CHAR";
                                        break;
                                    }

                                case "year":
                                case "'year'":
                                    {
                                        exp += "'" + this.FormatQuotedString(parameters[0]) + "' , " + parameters[1];
                                        expVal = "DATE_PART";
                                        break;
                                    }

                                default:
                                    {
                                        this.expErrors.Add("The provided DatePart is not supported");
                                        break;
                                    }
                            }

                            // Each datename call has its own code, so the name set here is stored
                            // for this call only. An unsupported part keeps the name already
                            // stored.
                            this.codeReplacements[expCode] = string.IsNullOrEmpty(expVal) ? this.codeReplacements[expCode] : expVal;
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }

                case "datepart":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            // datepart(month, d) becomes DATE_PART('month' , d). Quotes around the
                            // part are removed before it is re-quoted, so they are not doubled.
                            // Other parts record an error and leave the brackets empty.
                            switch (parameters[0].ToLower())
                            {
                                case "day":
                                case "'day'":
                                case "month":
                                case "'month'":
                                case "year":
                                case "'year'":
                                    {
                                        exp += "'" + this.FormatQuotedString(parameters[0]) + "' , " + parameters[1];
                                        break;
                                    }

                                default:
                                    {
                                        this.expErrors.Add("The provided DatePart is not supported");
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }

                case "day":
                case "month":
                case "year":
                case "week":
                case "hour":
                case "minute":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            // The function name itself is the part, so day(d) becomes
                            // DATE_PART('day' , d).
                            exp = exp + "'" + funcName + "' , " + parameters[0];
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                        }

                        break;
                    }
            }

            return exp;
        }

        /// <summary>
        /// Returns complete CASE text for if, isnull and isnotnull, which ParseConditionalExp
        /// stores as the code's whole value. For ifnull it returns only the argument list, which
        /// stays inside COALESCE( ). if needs three arguments, ifnull two, isnull and isnotnull
        /// one. On a wrong count an error is recorded and an empty string returned.
        /// </summary>
        private string GetCondExp(string funcName, List<string> parameters)
        {
            string exp = string.Empty;
            switch (funcName)
            {
                case "if":
                    {
                        if (parameters != null && parameters.Count == 3)
                        {
                            exp = exp + " CASE WHEN " + parameters[0] + " THEN " + parameters[1] + " ELSE " + parameters[2] + " END ";
                            break;
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                            break;
                        }
                    }

                case "ifnull":
                    {
                        if (parameters != null && parameters.Count == 2)
                        {
                            exp = exp + parameters[0] + "," + parameters[1];
                            break;
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                            break;
                        }
                    }

                case "isnull":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            // isnull(x) gives CASE WHEN x IS NULL THEN 'true' ELSE 'false' END,
                            // yielding strings rather than booleans; the leading and trailing
                            // spaces keep it apart from neighbouring text after replacement.
                            exp = exp + " CASE WHEN " + parameters[0] + " IS NULL THEN 'true' ELSE 'false' END ";
                            break;
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                            break;
                        }
                    }

                case "isnotnull":
                    {
                        if (parameters != null && parameters.Count == 1)
                        {
                            exp = exp + " CASE WHEN " + parameters[0] + " IS NULL THEN 'false' ELSE 'true' END ";
                            break;
                        }
                        else
                        {
                            this.expErrors.Add("Invalid Arguments in" + funcName + "Expression");
                            break;
                        }
                    }
            }

            return exp;
        }
    }
}
