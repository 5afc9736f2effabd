using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;

namespace web_core.Attributes
{
    /// <summary>
    /// Действие базового контроллера, которое уступает одноимённому действию, объявленному в производном
    /// контроллере (например, Init производного списка со своим идентификатором): при выборе действия по
    /// маршруту {controller}/{action} оно не рассматривается, если у контроллера есть такое действие,
    /// объявленное ниже по иерархии. Так же выбирает метод и /Core/Load.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class MostDerivedActionAttribute : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            if (!(action is ControllerActionDescriptor descriptor))
            {
                return true;
            }

            var declaringType = descriptor.MethodInfo.DeclaringType;
            return !descriptor.ControllerTypeInfo.AsType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Any(method => method != descriptor.MethodInfo
                               && string.Equals(method.Name, descriptor.MethodInfo.Name, StringComparison.OrdinalIgnoreCase)
                               && !method.IsDefined(typeof(NonActionAttribute), true)
                               && method.DeclaringType != declaringType
                               && declaringType.IsAssignableFrom(method.DeclaringType));
        }
    }
}
