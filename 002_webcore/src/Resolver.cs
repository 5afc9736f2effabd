using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Allabex.Core.Exceptions;
using Allabex.Core.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using web_core.Controllers;

namespace web_core
{
    /// <summary>
    /// Finds the controller and its method for a client url of the form "/Controller/Method" and
    /// binds the method's parameters from the client's JSON parameters by name.
    /// </summary>
    public static class Resolver
    {
        private const string CONTROLLER_SUFFIX = "Controller";

        private static readonly ConcurrentDictionary<string, Type> m_classes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The serializer the dispatcher writes results with (TaskCore.Process): the program's default settings,
        /// with the date converters Startup registers, and the DataSet converter.
        /// </summary>
        private static JsonSerializer Serializer => JsonSerializer.CreateDefault(new JsonSerializerSettings { Converters = { new JsonDataSetConverter() } });

        /// <summary>
        /// The controller class named by the url's next-to-last segment ("/Filters/Save" gives
        /// FiltersController). Only concrete controllers the dispatcher can run are found.
        /// </summary>
        public static Type GetClass(string url)
        {
            var name = GetSegments(url)[0];
            var type = m_classes.GetOrAdd(name, FindClass);
            if (type == null)
            {
                // An unknown name is looked up again next time: its assembly may load later.
                m_classes.TryRemove(name, out _);
                throw new SoftException($"Не найден контроллер для адреса \"{url}\"");
            }

            return type;
        }

        /// <summary>
        /// The public instance method named by the url's last segment, case-insensitively. Of
        /// several overloads, the one declared on the most derived class with the most parameters
        /// is taken.
        /// </summary>
        public static MethodInfo GetMethod(Type type, string url)
        {
            var name = GetSegments(url)[1];
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => Depth(m.DeclaringType))
                .ThenByDescending(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (method == null)
            {
                throw new SoftException($"Не найден метод \"{name}\" контроллера {type.Name}");
            }

            return method;
        }

        /// <summary>
        /// Arguments for the method: each parameter takes the JSON property of its name (any case);
        /// a CancellationToken parameter takes the task's token; a parameter with no property takes
        /// its default value. A string parameter given an object or array gets its JSON text, and
        /// a parameter of another type given a string is read from the JSON in that string.
        /// </summary>
        public static object[] ManageParameters(MethodInfo method, object loadParams, CancellationToken cancellationToken)
        {
            var values = loadParams as JObject;
            var parameters = method.GetParameters();
            var result = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var type = parameter.ParameterType;
                if (type == typeof(CancellationToken))
                {
                    result[i] = cancellationToken;
                    continue;
                }

                var token = values?.GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase);
                if (token == null || token.Type == JTokenType.Undefined)
                {
                    result[i] = parameter.HasDefaultValue ? parameter.DefaultValue : DefaultOf(type);
                    continue;
                }

                result[i] = Convert(token, type, parameter.Name);
            }

            return result;
        }

        private static object Convert(JToken token, Type type, string name)
        {
            try
            {
                if (type == typeof(string))
                {
                    return token.Type == JTokenType.Object || token.Type == JTokenType.Array ? token.ToString(Formatting.None) : token.ToObject<string>();
                }

                if (token.Type == JTokenType.String && IsComplex(type))
                {
                    var text = token.Value<string>();
                    return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject(text, type, new JsonDataSetConverter());
                }

                if (token.Type == JTokenType.Null)
                {
                    return DefaultOf(type);
                }

                return token.ToObject(type, Serializer);
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            {
                throw new SoftException($"Неверное значение параметра \"{name}\"", e);
            }
        }

        private static bool IsComplex(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return !(underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(decimal) || underlying == typeof(DateTime)
                     || underlying == typeof(DateTimeOffset) || underlying == typeof(Guid) || underlying == typeof(TimeSpan) || underlying == typeof(object));
        }

        private static object DefaultOf(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static int Depth(Type type)
        {
            var depth = 0;
            for (var t = type; t != null; t = t.BaseType)
            {
                depth++;
            }

            return depth;
        }

        /// <summary>
        /// The controller name and the method name: the last two segments of the url's path.
        /// </summary>
        private static string[] GetSegments(string url)
        {
            var path = url?.Split('?', '#')[0];
            var segments = path?.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments == null || segments.Length < 2)
            {
                throw new SoftException($"Неверный адрес \"{url}\"");
            }

            return new[] { segments[segments.Length - 2], segments[segments.Length - 1] };
        }

        private static Type FindClass(string name)
        {
            var className = name.EndsWith(CONTROLLER_SUFFIX, StringComparison.OrdinalIgnoreCase) ? name : name + CONTROLLER_SUFFIX;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                var type = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                                                     && typeof(IBaseController).IsAssignableFrom(t)
                                                     && string.Equals(t.Name, className, StringComparison.OrdinalIgnoreCase));
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }
    }
}
