/*
 * Reflection helpers that prepare JSON serialization for interface-typed data. BindInterface
 * registers converters on a settings object. AddInterfacesFromMethod and AddInterfacesFromType
 * walk a method signature and collect every interface or abstract type it reaches, through generic
 * collection arguments, property types and derived interfaces, so that each one can then be bound.
 */
using Newtonsoft.Json;
using TaldaLix.Core;
using Taldalix.Core.dotnet;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RabbitMQ.Core
{
    public static class InterfaceBinderHelper
    {
        /// <summary>
        /// One lock is shared by all settings objects, so concurrent binding never adds the same
        /// converter twice.
        /// </summary>
        private static object _lock = new object();
        public static void BindInterface(this JsonSerializerSettings jsonSerializerSettings, Type typeInterface)
        {
            lock (_lock)
            {
                if (!jsonSerializerSettings.Converters.Any(c => c is JsonProxyConverter))
                {
                    jsonSerializerSettings.Converters.Add(new JsonProxyConverter());
                }
                // Skipped when any existing converter already accepts the type, so repeated calls
                // for one interface add only one converter.
                if (!jsonSerializerSettings.Converters.Any(c => c.CanConvert(typeInterface)))
                {
                    jsonSerializerSettings.Converters.Add(MakeGenericObject(typeof(JsonInterfaceConverter<>), typeInterface) as JsonConverter);
                }
            }
        }

        /// <summary>
        /// Closes the generic definition over a single type argument and calls the constructor that
        /// matches args. For example, JsonInterfaceConverter&lt;&gt; with IFoo and no args gives a
        /// new JsonInterfaceConverter&lt;IFoo&gt; from its parameterless constructor.
        /// </summary>
        public static object MakeGenericObject(Type generic, Type typeArguments, params object[] args)
        {
            var specificType = generic.MakeGenericType(typeArguments);
            var instance = Activator.CreateInstance(specificType, args);
            return instance;
        }

        public static void AddInterfacesFromMethod(this IList<Type> typeList, MethodInfo methodInfo)
        {
            var parameterType = methodInfo.GetParameters().Select(p => p.ParameterType).ToList();
            // The return type is walked like a parameter; void is neither an interface nor
            // abstract, so it adds nothing.
            parameterType.Add(methodInfo.ReturnType);
            foreach (var type in parameterType) AddInterfacesFromType(typeList, type);
        }

        /// <summary>
        /// Built once, on first use, from the assemblies loaded at that moment; assemblies loaded
        /// later are not searched.
        /// </summary>
        static Lazy<List<Type>> AllInterfaces = new Lazy<List<Type>>(() =>
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes()).Where(type => type.IsInterface).ToList();
        });

        public static void AddInterfacesFromType(this IList<Type> typeList, Type typeInterface)
        {
            // Matched by name, so no reference to the ASP.NET Core assembly is needed.
            if (typeInterface.FullName == "Microsoft.AspNetCore.Http.IFormFile")
            {
                // Excclude Dependency Aspnetcore too RabbitMQ.Core
            }
            else if (typeof(IEnumerable).IsAssignableFrom(typeInterface) && typeInterface.IsGenericType)
            {
                // Only the generic arguments are walked, never the collection type itself.
                // Dictionary<string, IBar> walks string, which is then skipped, and IBar.
                // Non-generic enumerables such as string or IFoo[] fall to the branch below and
                // are skipped as concrete types.
                var enumerableParameter = typeInterface.GetGenericArguments().ToList();
                enumerableParameter.ForEach(p => AddInterfacesFromType(typeList, p));
            }
            else
            {
                if (typeList.Any(t => t == typeInterface)) return;
                if (!typeInterface.IsInterface && !typeInterface.IsAbstract) return;
                if (typeInterface.ContainsGenericParameters) return;

                // The type is added before recursing, so the duplicate check above ends cycles
                // such as an interface with a property of its own type.
                typeList.Add(typeInterface);
                typeInterface.GetProperties().ToList().ForEach(p => AddInterfacesFromType(typeList, p.PropertyType));
                // Pulls in every loaded interface that derives from this one; implementing classes
                // are not collected, because AllInterfaces holds interfaces only.
                AllInterfaces.Value.Where(i => i != typeInterface && typeInterface.IsAssignableFrom(i)).ToList().ForEach(i => AddInterfacesFromType(typeList, i));
            }
        }
    }
}
