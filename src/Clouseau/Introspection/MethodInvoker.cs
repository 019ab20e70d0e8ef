/*
 * Finds methods by name through reflection, calls them, and renders signatures, type names and
 * values as text for a display. InvokeStaticMethod and InvokeInstanceMethod gather same-named
 * overloads, pick one by argument count alone through FindBestMethod, and pass it to InvokeMethod.
 * InvokeMethod fills missing arguments with PrepareArguments, times the call, and formats the
 * return through FormatValue. Failures come back as an InvocationResult with Success false instead
 * of being thrown, except from ParseParameter, which turns user text into typed arguments and
 * throws on bad input. The class keeps no instance state; only the static logger and binding-flag
 * sets are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using NLog;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Safe method invoker with exception handling
    /// </summary>
    public class MethodInvoker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used for invocation lookups, so private and internal methods are callable whatever the
        /// visibility; GetMethods also uses it when includePrivate is set.
        /// </summary>
        private static readonly BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Used by GetMethods when private members are not requested.
        /// </summary>
        private static readonly BindingFlags PublicMembers = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Filled by InvokeMethod. Results returned early by the null and lookup checks carry only
        /// Success and ErrorMessage, leaving ReturnType null and ExecutionTimeMs at zero.
        /// </summary>
        public class InvocationResult
        {
            public bool Success { get; set; }
            public object ReturnValue { get; set; }
            public Type ReturnType { get; set; }
            public string ErrorMessage { get; set; }
            public Exception Exception { get; set; }
            /// <summary>
            /// Covers argument preparation and formatting of the return value as well as the call
            /// itself, because the stopwatch starts before PrepareArguments and stops in the
            /// finally block.
            /// </summary>
            public double ExecutionTimeMs { get; set; }
            public string FormattedReturnValue { get; set; }
        }

        /// <summary>
        /// Built by GetMethodDisplayInfo; Name is read from Method and is null when Method is
        /// unset.
        /// </summary>
        public class MethodDisplayInfo
        {
            public MethodInfo Method { get; set; }
            public string Name => Method?.Name;
            public string Signature { get; set; }
            public string ReturnType { get; set; }
            public bool IsStatic { get; set; }
            public bool IsPublic { get; set; }
            public ParameterDisplayInfo[] Parameters { get; set; }
            public Type DeclaringType { get; set; }

            public override string ToString()
            {
                return Signature ?? Name ?? "(unknown)";
            }
        }

        /// <summary>
        /// Most members read through to Parameter and yield false or null when it is unset; only
        /// TypeName and EnumValues are stored values.
        /// </summary>
        public class ParameterDisplayInfo
        {
            public ParameterInfo Parameter { get; set; }
            public string Name => Parameter?.Name;
            public Type ParameterType => Parameter?.ParameterType;
            public string TypeName { get; set; }
            public bool HasDefaultValue => Parameter?.HasDefaultValue ?? false;
            public object DefaultValue => Parameter?.DefaultValue;
            public bool IsOptional => Parameter?.IsOptional ?? false;
            public bool IsOut => Parameter?.IsOut ?? false;
            /// <summary>
            /// Out parameters also have by-ref types, so an out parameter reports both IsOut and
            /// IsRef as true.
            /// </summary>
            public bool IsRef => Parameter?.ParameterType?.IsByRef ?? false;
            public string[] EnumValues { get; set; }

            public override string ToString()
            {
                return $"{TypeName} {Name}";
            }
        }

        /// <summary>
        /// Invoke a static method safely
        /// </summary>
        public InvocationResult InvokeStaticMethod(Type type, string methodName, object[] args)
        {
            if (type == null)
                return new InvocationResult { Success = false, ErrorMessage = "Type cannot be null" };

            if (string.IsNullOrEmpty(methodName))
                return new InvocationResult { Success = false, ErrorMessage = "Method name cannot be null or empty" };

            try
            {
                // Only static methods matching the exact, case-sensitive name are kept. Without
                // FlattenHierarchy, reflection does not return static methods inherited from base
                // types.
                var methods = type.GetMethods(AllMembers)
                    .Where(m => m.Name == methodName && m.IsStatic)
                    .ToArray();

                if (methods.Length == 0)
                {
                    return new InvocationResult
                    {
                        Success = false,
                        ErrorMessage = $"Static method '{methodName}' not found on type '{type.FullName}'"
                    };
                }

                // The overload is chosen by argument count only, not argument types. With Foo(int)
                // and Foo(string), the first one reflection lists wins, and a mismatched argument
                // fails inside InvokeMethod.
                var method = FindBestMethod(methods, args?.Length ?? 0);
                if (method == null)
                {
                    return new InvocationResult
                    {
                        Success = false,
                        ErrorMessage = $"No overload of '{methodName}' matches the provided arguments"
                    };
                }

                // A null target is what reflection expects for a static method.
                return InvokeMethod(null, method, args);
            }
            catch (Exception ex)
            {
                // This catch sees only lookup and overload-selection errors. InvokeMethod records
                // its own exceptions in the result and does not rethrow them.
                Logger.Error(ex, "Error invoking static method {0} on {1}", methodName, type.FullName);
                return new InvocationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Invoke an instance method safely
        /// </summary>
        public InvocationResult InvokeInstanceMethod(object instance, string methodName, object[] args)
        {
            if (instance == null)
                return new InvocationResult { Success = false, ErrorMessage = "Instance cannot be null" };

            if (string.IsNullOrEmpty(methodName))
                return new InvocationResult { Success = false, ErrorMessage = "Method name cannot be null or empty" };

            try
            {
                // The runtime type is used, so methods of the concrete subclass are found. Private
                // methods declared on base classes are not returned by this lookup.
                var type = instance.GetType();
                var methods = type.GetMethods(AllMembers)
                    .Where(m => m.Name == methodName && !m.IsStatic)
                    .ToArray();

                if (methods.Length == 0)
                {
                    return new InvocationResult
                    {
                        Success = false,
                        ErrorMessage = $"Instance method '{methodName}' not found on type '{type.FullName}'"
                    };
                }

                var method = FindBestMethod(methods, args?.Length ?? 0);
                if (method == null)
                {
                    return new InvocationResult
                    {
                        Success = false,
                        ErrorMessage = $"No overload of '{methodName}' matches the provided arguments"
                    };
                }

                return InvokeMethod(instance, method, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error invoking instance method {0}", methodName);
                return new InvocationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Invoke a method with safe exception handling
        /// </summary>
        public InvocationResult InvokeMethod(object instance, MethodInfo method, object[] args)
        {
            if (method == null)
                return new InvocationResult { Success = false, ErrorMessage = "Method cannot be null" };

            // ReturnType is set before the call, so a failed invocation still reports what it
            // would have returned.
            var result = new InvocationResult { ReturnType = method.ReturnType };
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Pad arguments with default values if needed
                var paramInfos = method.GetParameters();
                var paddedArgs = PrepareArguments(paramInfos, args);

                // Exceptions thrown by the target are wrapped by reflection in
                // TargetInvocationException. Argument-count or argument-type mismatches are thrown
                // directly and reach the general catch.
                result.ReturnValue = method.Invoke(instance, paddedArgs);
                result.Success = true;
                result.FormattedReturnValue = FormatValue(result.ReturnValue, method.ReturnType);

                Logger.Info("Successfully invoked {0}.{1}", method.DeclaringType?.Name, method.Name);
            }
            catch (TargetInvocationException tie)
            {
                // The wrapper is unwrapped so the message shows the target's own exception. The
                // wrapper itself is kept only if it has no inner exception.
                var innerEx = tie.InnerException ?? tie;
                result.Success = false;
                result.ErrorMessage = innerEx.Message;
                result.Exception = innerEx;

                Logger.Error(innerEx, "Error during method invocation {0}.{1}", 
                    method.DeclaringType?.Name, method.Name);
            }
            catch (Exception ex)
            {
                // This can also run after Success was already set true, when FormatValue throws
                // from a return value's ToString, so the flag is reset here.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;

                Logger.Error(ex, "Error invoking method {0}.{1}", 
                    method.DeclaringType?.Name, method.Name);
            }
            finally
            {
                // Runs on every path, so the elapsed time is recorded for failed calls too.
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            }

            return result;
        }

        /// <summary>
        /// Get method signature as string
        /// </summary>
        public string GetMethodSignature(MethodInfo method)
        {
            if (method == null) return "(null)";

            var sb = new System.Text.StringBuilder();

            // Access modifiers
            if (method.IsPublic) sb.Append("public ");
            else if (method.IsPrivate) sb.Append("private ");
            else if (method.IsFamily) sb.Append("protected ");
            else if (method.IsAssembly) sb.Append("internal ");

            // Static/virtual/etc
            if (method.IsStatic) sb.Append("static ");
            // Overrides and interface implementations are also virtual. Only sealed ones (IsFinal)
            // are skipped, so an abstract method prints as "virtual abstract".
            if (method.IsVirtual && !method.IsFinal) sb.Append("virtual ");
            if (method.IsAbstract) sb.Append("abstract ");

            // Return type
            sb.Append(GetTypeName(method.ReturnType));
            sb.Append(' ');

            // Method name
            sb.Append(method.Name);

            // Generic parameters
            if (method.IsGenericMethod)
            {
                sb.Append('<');
                // A constructed generic method lists its concrete type arguments; an open
                // definition lists its parameter names, such as T.
                sb.Append(string.Join(", ", method.GetGenericArguments().Select(GetTypeName)));
                sb.Append('>');
            }

            // Parameters
            sb.Append('(');
            var parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0) sb.Append(", ");

                var p = parameters[i];
                // Out is tested first because out parameters are by-ref too. GetTypeName strips
                // the by-ref marker, so this prints "ref int x" rather than "int& x".
                if (p.IsOut) sb.Append("out ");
                else if (p.ParameterType.IsByRef) sb.Append("ref ");
                else if (p.IsIn) sb.Append("in ");

                sb.Append(GetTypeName(p.ParameterType));
                sb.Append(' ');
                sb.Append(p.Name);

                // Default value
                if (p.HasDefaultValue)
                {
                    sb.Append(" = ");
                    // FormatDefaultValue quotes strings and chars and prefixes enums with their
                    // type name, matching how the default would be written in C#.
                    sb.Append(FormatDefaultValue(p.DefaultValue, p.ParameterType));
                }
            }
            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// Get method display info for UI
        /// </summary>
        public MethodDisplayInfo GetMethodDisplayInfo(MethodInfo method)
        {
            if (method == null) return null;

            var parameters = method.GetParameters();
            var info = new MethodDisplayInfo
            {
                Method = method,
                Signature = GetMethodSignature(method),
                ReturnType = GetTypeName(method.ReturnType),
                IsStatic = method.IsStatic,
                IsPublic = method.IsPublic,
                DeclaringType = method.DeclaringType,
                Parameters = parameters.Select(p => new ParameterDisplayInfo
                {
                    Parameter = p,
                    TypeName = GetTypeName(p.ParameterType),
                    EnumValues = p.ParameterType.IsEnum ? Enum.GetNames(p.ParameterType) : null
                }).ToArray()
            };

            return info;
        }

        /// <summary>
        /// Get all methods of a type as display info
        /// </summary>
        public IEnumerable<MethodDisplayInfo> GetMethods(Type type, bool includePrivate = false, bool includeInherited = false)
        {
            // This is an iterator, so nothing here runs, including this null check, until the
            // caller starts enumerating.
            if (type == null) yield break;

            var flags = includePrivate ? AllMembers : PublicMembers;
            // DeclaredOnly keeps only the members declared on the type itself and drops those from
            // base classes such as Object.
            if (!includeInherited) flags |= BindingFlags.DeclaredOnly;

            var methods = type.GetMethods(flags)
                .Where(m => !m.IsSpecialName) // Exclude property accessors etc
                .OrderBy(m => m.IsStatic ? 0 : 1)
                .ThenBy(m => m.Name);

            foreach (var method in methods)
            {
                yield return GetMethodDisplayInfo(method);
            }
        }

        /// <summary>
        /// Try to parse a string value to the target type
        /// </summary>
        public object ParseParameter(string input, Type targetType)
        {
            if (targetType == null) throw new ArgumentNullException(nameof(targetType));

            // Handle null/empty
            if (string.IsNullOrEmpty(input))
            {
                // Empty input yields default(T) for non-nullable value types. For example, ""
                // becomes 0 for int but null for int? or string.
                if (targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null)
                    return Activator.CreateInstance(targetType);
                return null;
            }

            // Handle explicit null
            if (input.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                // A literal "null" in any casing is accepted only where null can be stored.
                if (targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null)
                    throw new ArgumentException($"Cannot convert 'null' to value type {targetType.Name}");
                return null;
            }

            // Get underlying type for nullable
            var underlyingType = Nullable.GetUnderlyingType(targetType);
            // Nullable is unwrapped first, so "5" for an int? parameter parses as an int. The
            // boxed int is still valid for the nullable parameter.
            if (underlyingType != null) targetType = underlyingType;

            // Handle ref/out parameters
            if (targetType.IsByRef) targetType = targetType.GetElementType();

            // Parse based on type
            if (targetType == typeof(string)) return input;
            
            if (targetType == typeof(bool))
            {
                // bool.TryParse accepts "true" and "false" in any casing; "1"/"yes" and "0"/"no"
                // are accepted as extra spellings.
                if (bool.TryParse(input, out var b)) return b;
                if (input == "1" || input.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (input == "0" || input.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
                throw new ArgumentException($"Cannot convert '{input}' to boolean");
            }
            
            if (targetType == typeof(int))
            {
                // Integer style with the invariant culture allows surrounding whitespace and a
                // sign, but no separators or decimal point. "1,000" fails, and so does an
                // out-of-range "3000000000".
                if (int.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i))
                    return i;
                throw new ArgumentException($"Cannot convert '{input}' to int");
            }
            
            if (targetType == typeof(long))
            {
                if (long.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l))
                    return l;
                throw new ArgumentException($"Cannot convert '{input}' to long");
            }
            
            if (targetType == typeof(short))
            {
                if (short.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s))
                    return s;
                throw new ArgumentException($"Cannot convert '{input}' to short");
            }
            
            if (targetType == typeof(byte))
            {
                if (byte.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var b))
                    return b;
                throw new ArgumentException($"Cannot convert '{input}' to byte");
            }
            
            if (targetType == typeof(float))
            {
                // Float style allows a decimal point and an exponent but no thousands separator,
                // so "1.5e3" gives 1500 and "1,500" fails.
                if (float.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f))
                    return f;
                throw new ArgumentException($"Cannot convert '{input}' to float");
            }
            
            if (targetType == typeof(double))
            {
                if (double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                    return d;
                throw new ArgumentException($"Cannot convert '{input}' to double");
            }
            
            if (targetType == typeof(decimal))
            {
                // Number style, unlike Float, accepts thousands separators but no exponent, so
                // "1,234.5" parses.
                if (decimal.TryParse(input, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var de))
                    return de;
                throw new ArgumentException($"Cannot convert '{input}' to decimal");
            }

            if (targetType.IsEnum)
            {
                try
                {
                    // Names are matched without regard to case; Enum.Parse also accepts numeric
                    // strings and comma-separated names.
                    return Enum.Parse(targetType, input, ignoreCase: true);
                }
                catch (ArgumentException)
                {
                    if (int.TryParse(input, out var enumInt))
                    {
                        if (Enum.IsDefined(targetType, enumInt))
                            return Enum.ToObject(targetType, enumInt);
                    }
                    // The error lists every defined name so the user can correct the input.
                    throw new ArgumentException($"Cannot convert '{input}' to enum {targetType.Name}. Valid values: {string.Join(", ", Enum.GetNames(targetType))}");
                }
            }

            if (targetType == typeof(DateTime))
            {
                // Invariant culture keeps parsing independent of the machine's regional settings.
                if (DateTime.TryParse(input, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                    return dt;
                throw new ArgumentException($"Cannot convert '{input}' to DateTime");
            }

            if (targetType == typeof(TimeSpan))
            {
                // For example, "01:30:00" gives one hour and thirty minutes.
                if (TimeSpan.TryParse(input, System.Globalization.CultureInfo.InvariantCulture, out var ts))
                    return ts;
                throw new ArgumentException($"Cannot convert '{input}' to TimeSpan");
            }

            if (targetType == typeof(Guid))
            {
                if (Guid.TryParse(input, out var guid)) return guid;
                throw new ArgumentException($"Cannot convert '{input}' to Guid");
            }

            if (targetType == typeof(char))
            {
                // Exactly one character is required; empty input never gets here because it was
                // handled above.
                if (input.Length == 1) return input[0];
                throw new ArgumentException($"Cannot convert '{input}' to char - expected single character");
            }

            try
            {
                // Any other type is tried through its TypeDescriptor converter. Converter
                // exceptions are swallowed so every failure ends in the same ArgumentException
                // below.
                var converter = TypeDescriptor.GetConverter(targetType);
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                    return converter.ConvertFromString(input);
            }
            catch { }

            throw new ArgumentException($"Cannot convert '{input}' to type {targetType.Name}");
        }

        /// <summary>
        /// Try to parse a string value, returning false if failed
        /// </summary>
        public bool TryParseParameter(string input, Type targetType, out object result, out string errorMessage)
        {
            // Both outputs are cleared first, so failed calls always leave result null.
            result = null;
            errorMessage = null;
            
            try
            {
                result = ParseParameter(input, targetType);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception is turned into false, including ArgumentNullException for a null
                // target type.
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Get friendly type name
        /// </summary>
        public string GetTypeName(Type type)
        {
            // A null type is shown as "void", the same as a method without a return type.
            if (type == null) return "void";
            if (type == typeof(void)) return "void";
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "long";
            if (type == typeof(short)) return "short";
            if (type == typeof(byte)) return "byte";
            if (type == typeof(bool)) return "bool";
            if (type == typeof(float)) return "float";
            if (type == typeof(double)) return "double";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(string)) return "string";
            if (type == typeof(object)) return "object";
            if (type == typeof(char)) return "char";
            // By-ref types are shown as their element type, so ref and out parameters need their
            // keyword added separately, as GetMethodSignature does.
            if (type.IsByRef) return GetTypeName(type.GetElementType());

            var underlyingType = Nullable.GetUnderlyingType(type);
            // For example, Nullable<int> becomes "int?".
            if (underlyingType != null)
                return GetTypeName(underlyingType) + "?";

            // Only the element type is named, so a two-dimensional int[,] is also shown as
            // "int[]".
            if (type.IsArray)
                return GetTypeName(type.GetElementType()) + "[]";

            // The arity suffix is removed and arguments are named recursively, so Dictionary`2
            // over string and int becomes "Dictionary<string, int>".
            if (type.IsGenericType)
            {
                var genericTypeDef = type.GetGenericTypeDefinition();
                var name = genericTypeDef.Name;

                // Remove backtick from generic name
                var backtickIndex = name.IndexOf('`');
                if (backtickIndex > 0)
                    name = name.Substring(0, backtickIndex);

                var args = string.Join(", ", type.GetGenericArguments().Select(GetTypeName));
                return $"{name}<{args}>";
            }

            // Other types use their short name without namespace, and generic parameters show as
            // their name, such as T.
            return type.Name;
        }

        // Private helpers

        private MethodInfo FindBestMethod(MethodInfo[] methods, int argCount)
        {
            // First try a method whose parameter count fits
            var exactMatch = methods.FirstOrDefault(m =>
            {
                // A parameter counts as required only if it is neither optional nor defaulted. For
                // Foo(int a, int b = 2), required is 1 and max is 2, so 1 or 2 arguments match.
                var p = m.GetParameters();
                var requiredCount = p.Count(pi => !pi.IsOptional && !pi.HasDefaultValue);
                var maxCount = p.Length;
                return argCount >= requiredCount && argCount <= maxCount;
            });

            // The first overload reflection lists wins; a params array counts as one ordinary
            // parameter.
            if (exactMatch != null) return exactMatch;

            // Fall back to any method with enough parameters
            return methods.FirstOrDefault(m => argCount <= m.GetParameters().Length);
        }

        /// <summary>
        /// Always returns an array matching the parameter count. Extra supplied arguments are
        /// dropped, and missing ones are filled by the rules below.
        /// </summary>
        private object[] PrepareArguments(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length == 0)
                return Array.Empty<object>();

            var result = new object[parameters.Length];
            var providedCount = args?.Length ?? 0;

            for (int i = 0; i < parameters.Length; i++)
            {
                // A null argument counts as missing, so an explicit null passed for a defaulted
                // parameter is replaced by that default.
                if (i < providedCount && args[i] != null)
                {
                    result[i] = args[i];
                }
                else if (parameters[i].HasDefaultValue)
                {
                    result[i] = parameters[i].DefaultValue;
                }
                else if (parameters[i].IsOptional)
                {
                    // Type.Missing is the reflection marker for an omitted optional argument
                    // without a recorded default.
                    result[i] = Type.Missing;
                }
                else if (parameters[i].ParameterType.IsValueType)
                {
                    // Required value-type parameters get default(T), for example 0 for int, so a
                    // call can go ahead with no input.
                    result[i] = Activator.CreateInstance(parameters[i].ParameterType);
                }
                else
                {
                    result[i] = null;
                }
            }

            return result;
        }

        private string FormatValue(object value, Type type)
        {
            // Null is checked first, so a null return shows as "null" whatever the declared type.
            if (value == null) return "null";
            if (type == typeof(void)) return "(void)";

            switch (value)
            {
                case string s:
                    return $"\"{s}\"";

                case char c:
                    return $"'{c}'";

                case bool b:
                    // Lowercased so the output matches the C# literals true and false.
                    return b.ToString().ToLower();

                case DateTime dt:
                    // Fixed format with milliseconds, so times can be compared at millisecond
                    // precision.
                    return dt.ToString("yyyy-MM-dd HH:mm:ss.fff");

                case TimeSpan ts:
                    return ts.ToString();

                case System.Collections.IEnumerable enumerable when !(value is string):
                    // At most eleven items are read, so a very large or endless sequence is never
                    // fully enumerated. Ten are shown, and the ", ..." suffix only when there are more.
                    var items = enumerable.Cast<object>().Take(11).ToList();
                    var itemStrings = string.Join(", ", items.Take(10).Select(i => i?.ToString() ?? "null"));
                    if (items.Count > 10)
                        itemStrings += ", ...";
                    return $"[{itemStrings}]";

                default:
                    // Numbers and other objects use their own ToString, which follows the current
                    // culture.
                    return value.ToString();
            }
        }

        private string FormatDefaultValue(object value, Type type)
        {
            if (value == null) return "null";

            switch (value)
            {
                case string s:
                    return $"\"{s}\"";

                case char c:
                    return $"'{c}'";

                case bool b:
                    return b.ToString().ToLower();

                default:
                    // Enum defaults get their type name in front, so a default shown as Red prints
                    // as "Color.Red" for a parameter of an enum type Color.
                    if (type.IsEnum)
                        return $"{type.Name}.{value}";
                    return value.ToString();
            }
        }
    }
}
