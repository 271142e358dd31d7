/*
 * Copies each property TypeDescriptor reports for an object's runtime type into a new
 * ExpandoObject, keyed by property name, so the values can be read through dynamic access.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Mail;
using Matrix42.Pandora.Contracts;
using Microsoft.SqlServer.Server;


namespace LORDALIX.LIAM
{
    public static class cLiamM42Helper
    {
        public static object ToDynamic(this object value)
        {
            IDictionary<string, object> expando = new System.Dynamic.ExpandoObject();

            // A null value throws here, at GetType, before any property is read.
            foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(value.GetType()))
            {
                expando.Add(propertyDescriptor.Name, propertyDescriptor.GetValue(value));
            }

            return expando;
        }
    }
}
