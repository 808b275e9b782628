/*
 * Evaluates short text expressions against game objects through reflection. They can be
 * dot-separated member paths, method calls with arguments, or braced blocks that run several
 * statements on one object, and ';' starts again from the globals. Eval scans to the next
 * separator and resolves the atom before it through an IPropertySource or through reflection. It
 * hands '(' to EvalFunction and EvalArgs and '{' to EvalLockedContext, which call Eval
 * recursively. All of them share one string and a ref offset that each call moves past what it
 * consumed. A call returns once it has consumed a ',', ')' or '}', and that is how nested calls
 * find where their arguments end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace Common.Events
{
    // ActionExecuter supports an expression evaluator syntax for exploring game data structures

    public class ActionExecuter
    {
        /// <summary>
        /// Shared static property source that the one-argument Eval uses as its globals, so every
        /// caller of that overload sees the same dictionary.
        /// </summary>
        private static PropertyDictionary defaultGlobals = new PropertyDictionary();
        public static PropertyDictionary Defaults { get { return defaultGlobals; } }
        public static object Eval(string expr) { return Eval(expr, defaultGlobals); }

        /// <summary>
        /// Starts at offset 0 and returns a result even if parsing stopped early. For example,
        /// "A,B" stops after the comma at offset 2 of 3, so only A's value comes back and a warning
        /// is printed.
        /// </summary>
        public static object Eval(string expr, IPropertySource globals)
        {
            int offset = 0;
            object o = Eval(expr, ref offset, null, globals);

            if (offset != expr.Length)
            {
                System.Console.WriteLine("Warning: Path.Eval() returned before parsing entire expression: {0}", expr);
            }
            else if (o == null)
            {
                System.Console.WriteLine("Warning: Path.Eval() returned null: {0}", expr);
            }
            return o;
        }
        /// <summary>
        /// Evaluates an expression within an object context. It supports dereferencing,
        /// function evaluation, array indexing, native types, property assignment and expressions.
        /// </summary>
        internal static object Eval(string expr, ref int offset, object current, IPropertySource globals)
        {
            // A null context means the atom resolves against the globals, as happens for the first
            // atom of an expression and for every function argument.
            if (current == null) current = globals;

            while (offset < expr.Length)
            {
                // Scans to the next separator. The trimmed text before it is the atom, and
                // reaching the end counts as the separator '\0'.
                int sep = expr.IndexOfAny(separators_, offset);
                if (sep < 0) sep = expr.Length;

                string atom = expr.Substring(offset, sep - offset).Trim();
                char separator = sep == expr.Length ? '\0' : expr[sep];

                // need to process the character and advance the offset before recursing
                offset = sep + (separator == '\0' ? 0 : 1);

                switch (separator)
                {
                    // Every character in separators_ has a case of its own, so this throws only if
                    // that array gains a character without one.
                    default: throw new Exception(string.Format("Impossible case in Path.Eval(): separator {0} at offset {1}", separator, offset));

                    case '\0': // terminator
                    case '.':  // dereference
                    case ')':  // end function parameters
                    case ',':
                    case ';':
                    case '}':
                        // Only atoms that end at ',', ')' or '}' may fall back to literal text. In
                        // Move(2, fast), an unresolved 2 and fast become strings, while an unknown
                        // name before '.' or at the end throws.
                        current = EvalProp(globals, current, atom, separator == ',' || separator == ')' || separator == '}');
                        break;

                    case '(':
                        // EvalFunction reads the arguments and also consumes the separator after
                        // ')', so offset is already past it here.
                        current = EvalFunction(globals, current, atom, expr, ref offset);
                        break;

                    case '[':
                        current = EvalIndex(globals, current, atom, expr, ref offset);
                        break;

                    case '=':
                        current = EvalAssignment(globals, current, atom, expr, ref offset);
                        break;

                    case '{':
                        current = EvalProp(globals, current, atom, false);
                        // The atom before '{' picks the object that the braced statements run
                        // against. EvalLockedContext returns that same object, so in A{x(),y()}.B
                        // the chain continues from A.
                        current = EvalLockedContext(globals, current, atom, expr, ref offset);
                        while (offset < expr.Length && (expr[offset] == ' ' || expr[offset] == '\n' || expr[offset] == '\r' || expr[offset] == 0x008)) offset++;
                        // After the closing brace and any whitespace, one following separator is
                        // consumed, so the checks below see it at offset - 1 and either reset or
                        // terminate.
                        if (offset < expr.Length && (expr[offset] == '.' || expr[offset] == ';' || expr[offset] == ',' || expr[offset] == ')' || expr[offset] == '}')) offset++;
                        break;
                }

                // ';' is a context separator.
                if (separator == ';' || (offset <= expr.Length && expr[offset - 1] == ';'))
                {
                    // A ';', whether it ended this atom or was consumed after a call or a brace,
                    // drops the current object, so the next statement starts from the globals.
                    current = globals;
                }

                // return
                if (current == null)
                {
                    // A null anywhere ends the whole expression with null. The remaining text is
                    // only reported, not evaluated.
                    if (offset < expr.Length)
                        System.Console.WriteLine("Eval(): got null return at {0} before {1}", atom, expr.Substring(offset));
                    return null;
                }

                // these are terminators
                if (expr[offset - 1] == ',' || expr[offset - 1] == ')' || expr[offset - 1] == '}') break;

                // Eat up any whitespace, CR, LF or backspace
                while (offset < expr.Length && (expr[offset] == ' ' || expr[offset] == '\n' || expr[offset] == '\r' || expr[offset] == 0x008))
                    offset++;
            }

            // Reached at the end of input. With a trailing ';', this returns the globals object
            // itself.
            return current;
        }

        /// <summary>
        /// Characters that end an atom. The text between them, spaces and quotes included, is
        /// trimmed and treated as one name or literal.
        /// </summary>
        private static char[] separators_ = new char[] { '.', '(', '[', ',', ')', ';', '{', '}' };

        /// <summary>
        /// Returns the member value
        /// </summary>
        internal static object EvalProp(IPropertySource globals, object current, string prop, bool allowLiteral)
        {
            // Lookup order is the object's own property source first, then a reflected property of
            // any visibility, instance or static, then literal text if that is allowed.
            IPropertySource targ = current as IPropertySource;
            object value;
            if (targ != null && targ.GetPropertyValue(prop, out value)) return value;

            PropertyInfo pi = current.GetType().GetProperty(prop, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (pi == null)
            {
                if (allowLiteral)
                {
                    // Quotes are stripped only when both ends carry one and the text is longer
                    // than one character, so "abc" yields abc and a lone quote stays as it is.
                    if (prop.Length > 1 && prop[0] == '"' && prop[prop.Length - 1] == '"')
                        prop = prop.Substring(1, prop.Length - 2);
                    return prop;
                }

                //default
                throw new ArgumentException(string.Format("Path.Eval(): Type {0} doesn't have property {1}.", current.GetType().Name, prop));
            }

            if (!pi.CanRead)
            {
                throw new ArgumentException(string.Format("Path.Eval(): Type {0} property {1} is write-only.", current.GetType().Name, prop));
            }

            return pi.GetValue(current, null);
        }

        public static string GetProps(object o)
        {
            return GetProps(o, "");
        }
        /// <summary>
        /// Debug listing: the type name followed by each matching property name with a trailing
        /// comma. An empty pattern matches all names; otherwise a name must start with the pattern.
        /// </summary>
        public static string GetProps(object o, string pat)
        {
            string str = o.GetType().Name + " Props: ";

            foreach (PropertyInfo pi in o.GetType().GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (pat.Length == 0 || pi.Name.StartsWith(pat))
                    str += pi.Name + ", ";
            }

            return str;
        }

        public static string GetMethods(object o)
        {
            return GetMethods(o, "");
        }
        /// <summary>
        /// Same format as GetProps, but for methods, including property accessor methods such as
        /// get_ names.
        /// </summary>
        public static string GetMethods(object o, string pat)
        {
            string str = o.GetType().Name + " Methods: ";

            foreach (MethodInfo mi in o.GetType().GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (pat.Length == 0 || mi.Name.StartsWith(pat))
                    str += mi.Name + ", ";
            }

            return str;
        }

        /// <summary>
        /// Invokes the function, matching the number of arguments.
        /// </summary>
        internal static object EvalFunction(IPropertySource globals, object current, string func, string expr, ref int offset)
        {
            // Only public methods with exactly this name are candidates. The arguments are
            // evaluated once, before any overload is tried, so their side effects happen even if
            // no overload matches.
            MethodInfo[] mis = current.GetType().GetMethods();
            List<MethodInfo> list = new List<MethodInfo>();
            foreach (MethodInfo mi in mis) if (mi.Name == func) list.Add(mi);

            object[] args    = EvalArgs(globals, expr, ref offset);
            // One buffer is reused across overloads. Because the arity must equal args.Length, a
            // successful match overwrites every slot.
            object[] matched = new object[args.Length];
            object val = null;
            bool found = false;

            // match function by type, and assign arguments
            foreach (MethodInfo mi in list)
            {
                // Candidates are tried in reflection order, and the first whose parameters accept
                // the arguments wins. If that call throws, the search stops with a null result
                // instead of trying another overload.
                if (MatchArgs(args, mi, matched))
                {
                    found = true;
                    try
                    {
                        val = mi.Invoke(current, matched);
                        break;
                    }
                    catch (TargetInvocationException) { break; } // found match, but failed to execute
                }
            }

            // either match a function or throw an exception
            if (!found)
            {
                throw new ArgumentException(
                    string.Format("Type {0} doesn't have method {1} with {2} arguments.", current.GetType().Name, func, args.Length));
            }


            // Eat up any whitespace, CR, LF or backspace stopping at ';', '.', ',', ')' or '}'
            while (offset < expr.Length)
            {
                // After optional whitespace, the call must be followed by one of . ; , ) }, which
                // is consumed here. Anything else, such as '(' directly after the call, throws.
                if (expr[offset] == ' ' || expr[offset] == '\n' || expr[offset] == '\r' || expr[offset] == 0x008)
                {
                    offset++;
                }
                else if (expr[offset] == '.' || expr[offset] == ';' || expr[offset] == ',' || expr[offset] == ')' || expr[offset] == '}')
                {
                    offset++;
                    break;
                }
                else throw new ArgumentException(string.Format("Function call {0} can only be followed by a property dereference (.) or terminator (;).", func));
            }

            return val;
        }

        /// <summary>
        /// Assigns a value to the member. If it's a native type, the string value will be
        /// converted and assigned.
        /// </summary>
        internal static object EvalAssignment(IPropertySource globals, object current, string prop, string expr, ref int offset)
        {
            if (current == null) throw new ArgumentException(string.Format("Path.Eval(): Assignment of {0} to NULL object.", prop));

            IPropertySource target = current as IPropertySource;
            object result;
            if (target != null)
            {
                // A property-source target evaluates the right-hand side with the target itself as
                // context, so bare names on the right resolve against the target first.
                result = Eval(expr, ref offset, current, globals);
                target.SetPropertyValue(prop, result);
                return result;

            }

            // The reflected path checks that the property exists and is writable before evaluating
            // the right-hand side.
            PropertyInfo pi = current.GetType().GetProperty(prop, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi == null)
            {
                throw new ArgumentException(string.Format("Path.Eval(): Type {0} doesn't have property {1}.", current.GetType().Name, prop));
            }

            if (!pi.CanWrite)
            {
                throw new ArgumentException(string.Format("Path.Eval(): Type {0} property {1} is read-only.", current.GetType().Name, prop));
            }

            result = Eval(expr, ref offset, current, globals);
            // Only enum properties get string conversion here, by case-sensitive name. Any other
            // property type receives the evaluated value unchanged.
            if (pi.PropertyType.IsEnum && result is string)
                result = Enum.Parse(pi.PropertyType, (string)result, false);
            pi.SetValue(current, result, null);
            return result;
        }

        /// <summary>
        /// LockedContext
        /// </summary>
        internal static object EvalLockedContext(IPropertySource globals, object current, string prop, string expr, ref int offset)
        {
            // empty is ok
            if (expr[offset] == '}')
            {
                offset++;
                return current;
            }

            // Entered just after '{'. Each statement is evaluated with the braced object as
            // context and must end at ',' or '}', and the loop stops on '}'. In A{Show(), Hide()},
            // each call's trailing separator is consumed by EvalFunction.
            do
            {
                Eval(expr, ref offset, current, globals);
                if (expr[offset - 1] != '}' && expr[offset - 1] != ',')
                    throw new FormatException(string.Format("Syntax error in expression at offset {0}: {1} unexpected.", offset, expr[offset - 1]));
            } while (offset < expr.Length && expr[offset - 1] != '}');

            // Returns the context rather than any statement's value, so the chain after '}' keeps
            // working on the braced object.
            return current;
        }

        /// <summary>
        /// Evaluates a comma-delimited set of arguments.
        /// </summary>
        internal static object[] EvalArgs(IPropertySource globals, string expr, ref int offset)
        {
            if (expr[offset] == ')')
            {
                offset++;
                return new object[0];
            }

            List<object> args = new List<object>();

            // Entered just after '('. Each argument is a full expression resolved from the
            // globals, not from the object whose method is being called. Nesting such as f(g(1),
            // 2) works because the inner EvalFunction consumes its own ')' and the ',' after it.
            while (offset < expr.Length && expr[offset - 1] != ')')  // expects: "args)" ); "arg, args"; "arg)"
            {
                object val = Eval(expr, ref offset, null, globals);
                if (expr[offset - 1] != ')' && expr[offset - 1] != ',')
                    throw new FormatException(string.Format("Syntax error in expression at offset {0}: {1} unexpected.", offset, expr[offset - 1]));

                args.Add(val);
            }

            return args.ToArray();
        }

        /// <summary>
        /// Answers null to every format request, so Convert.ChangeType gets no format information
        /// from it.
        /// </summary>
        private static IFormatProvider formatProvider = new DummyFormatProvider();
        private class DummyFormatProvider : IFormatProvider
        {
            public object GetFormat(Type formatType) { return null; }
        }

        /// <summary>
        /// Matches array objects to argument types using implicit conversion. If an argument type
        /// is System.Object, it uses the actual type of the argument.
        /// Currently, it relies on Convert.ChangeType, which handles the entire family of native
        /// types.
        /// </summary>
        internal static bool MatchArgs(object[] args, MethodInfo mi, object[] matched)
        {
            // The arity must match exactly. An argument passes through unchanged for an object
            // parameter or an exact type match; otherwise it goes through Convert.ChangeType,
            // which turns the literal string 3 into int 3 for an int parameter.
            ParameterInfo[] parms = mi.GetParameters();

            // the number of arguments must match
            if (parms.Length != args.Length) return false;

            for (int i = 0; i < parms.Length && i < args.Length; i++)
            {
                try
                {
                    // datatype is explicitly "object"
                    if (parms[i].ParameterType.Equals(typeof(object)) || args[i].GetType().Equals(parms[i].ParameterType))
                    {
                        matched[i] = args[i];
                    }
                    else
                    {
                        matched[i] = Convert.ChangeType(args[i], parms[i].ParameterType, formatProvider);
                    }
                }
                catch (Exception ex)
                {
                    GC.KeepAlive(ex);
                    try
                    {
                        // Fallback parse through the parameter type's TryParse. A non-string
                        // argument, a missing TryParse or a failed parse rejects this overload.
                        matched[i] = ParseValue(parms[i].ParameterType, (string)args[i]);
                    }
                    catch (Exception pex)
                    {
                        System.Console.WriteLine("Eval MatchArgs exception: {0}", pex.Message);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Indexing is not supported; always throws.
        /// </summary>
        internal static object EvalIndex(IPropertySource globals, object current, string index, string expr, ref int offset)
        {
            throw new NotImplementedException(string.Format("Indexing is not yet implemented (type {0}, index {1}, args{2})",
                current.GetType(), index, expr.Substring(offset)));
        }


        /// <summary>
        /// Static two-slot buffer reused by every ParseValue call: slot 0 holds the input string,
        /// and slot 1 receives the out value that Invoke writes back.
        /// </summary>
        private static object[] args = new object[2];

        /// <summary>
        /// Use reflection to find the (string) -> type method, which is defined on all the
        /// native types according to the MSDN.
        /// </summary>
        public static object ParseValue(Type t, string str)
        {
            // parse
            args[0] = str;
            // Looks up a public static TryParse(string, out T) on the target type, such as
            // int.TryParse. A type without one, or input that it rejects, throws
            // NotSupportedException.
            MethodInfo mi = t.GetMethod("TryParse", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(string), t.MakeByRefType() }, null);
            if (mi != null && (bool)mi.Invoke(null, args))
                return args[1];

            // default
            throw new NotSupportedException(string.Format("No type converter found for {0}.", t.Name));
        }
    }
}
