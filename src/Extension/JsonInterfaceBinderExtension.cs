/*
 * Registers interface bindings on JSON settings for the interface types gathered from a method's
 * signature.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RabbitMQ.Core.Extension
{
  public static class JsonInterfaceBinderExtension
  {
    public static void JsonBindParameters(this JsonSerializerSettings jsonSerializerSettings, MethodInfo methodInfo)
    {
      var resultList = new List<Type>();
      InterfaceBinderHelper.AddInterfacesFromMethod(resultList, methodInfo);
      // Distinct binds a type only once, even when several parameters yield it.
      foreach (var type in resultList.Distinct())
      {
        InterfaceBinderHelper.BindInterface(jsonSerializerSettings, type);
      }
    }
  }
}
