namespace Fennotor.Sync.SpeedyCraft.Helpers
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// This is used for whenever one needs to write properties of a class to a log
    /// </summary>
    public static class ObjectPropertiesParser
    {

        /// <summary>
        /// obj must not be null, because GetType is called outside the try. A getter that throws
        /// ends the list there; earlier lines are kept and the failure message is appended.
        /// </summary>
        public static string GetObjectPropertiesInString(object obj)
        {
            var properties = new StringBuilder();
            properties.AppendLine(obj.GetType().FullName);

            try
            {
                var filtered = obj.GetType().GetProperties().Where(t => IsSafeTypeForLog(t));

                foreach (var pi in filtered)
                {
                    var value = pi.GetValue(obj, null);

                    properties.Append(pi.Name).Append(" = ").Append(value ?? "null").AppendLine();
                }

            }
            catch (Exception ex)
            {
                properties.Append("ParseObjectProperties failed: " + ex.Message);
            }

            return properties.ToString();
        }

        private static bool IsSafeTypeForLog(PropertyInfo property)
        {
            // Types must match exactly, except that every enum type matches through System.Enum.
            // Nullable types such as DateTime? are left out, so OrdreDato on UniOrderModel would
            // not be listed.
            return new[] { typeof(Enum), typeof(string), typeof(char), typeof(Guid), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal), typeof(sbyte), typeof(ushort), typeof(uint), typeof(ulong), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan) }.Any(type => type.IsAssignableFrom(property.PropertyType));
        }

    }

}
