/*
 * Builds compiled delegates that read or write a named member on an instance typed only as object,
 * so repeated access by name avoids per-call reflection.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace VMSManagedDatabases.Data
{
    public static class ReflectionHelpers
    {
        /// <summary>
        /// For type T and name N this yields obj =&gt; (object)((T)obj).N; a value-type result is
        /// boxed by the outer conversion.
        /// </summary>
        public static Func<object, object> CreateGetterDelegate(Type type, string propertyName)
        {
            ParameterExpression parameter = Expression.Parameter(typeof(object), "obj");

            UnaryExpression memberAccess = Expression.Convert(
                Expression.PropertyOrField(Expression.Convert(parameter, type), propertyName),
                typeof(object));

            return Expression.Lambda<Func<object, object>>(memberAccess, parameter).Compile();

        }

        public static Action<object, object> CreateSetterDelegate(Type type, string propertyName)
        {
            ParameterExpression parameter = Expression.Parameter(typeof(object), "obj");
            UnaryExpression castParameter = Expression.Convert(parameter, type);
            ParameterExpression parameterValue = Expression.Parameter(typeof(object), "value");
            PropertyInfo pi = type.GetProperty(propertyName);
            // ConvertChecked unboxes the value to the property's declared type, so a boxed int
            // given for a long property throws rather than widening.
            UnaryExpression castValue = Expression.ConvertChecked(parameterValue, pi.PropertyType);
            BinaryExpression memberAccess = Expression.Assign(Expression.PropertyOrField(castParameter, propertyName), castValue);
            return Expression.Lambda<Action<object, object>>(memberAccess, parameter, parameterValue).Compile();
        }
    }
}
