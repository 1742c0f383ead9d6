/*
 * Turns an exception into a full text report: its type, message, source, its other readable public
 * properties, its stack trace and the whole InnerException chain. An AggregateException is
 * flattened, and each of its inner exceptions is reported in turn, separated by blank lines.
 * Failures while formatting are written to the console instead of thrown, and the text built so
 * far is returned. FindException and GetLastInnerException walk the same InnerException chain.
 */
using System;
using System.Text;

namespace HardwareAgentAdmin
{
    public static class ExceptionEx
    {
        public static string ToStringRecursive(this Exception ex)
        {
            var message = new StringBuilder();
            try
            {
                if (ex is AggregateException agrEx)
                {
                    // Flatten unwraps nested aggregates so each leaf exception is reported once;
                    // the aggregate's own message and stack trace are not included.
                    var innerEx = agrEx.Flatten();
                    var i = 0;
                    foreach (var exception in innerEx.InnerExceptions)
                    {
                        if (i > 0)
                        {
                            message.AppendLine();
                            message.AppendLine();
                        }
                        ToStringRecursive(exception, ref message);
                        i++;
                    }
                }
                else
                {
                    ToStringRecursive(ex, ref message);
                }
            }
            catch (Exception innerEx)
            {
                Console.WriteLine($"{innerEx.GetType()}: {innerEx.Message}");
            }
            // Trim drops the trailing newline left by the last AppendLine.
            return message.ToString().Trim();
        }
        private static void ToStringRecursive(Exception ex, ref StringBuilder result)
        {
            if (ex == null || result == null)
            {
                return;
            }
            result.AppendLine($"{ex.GetType()}: {ex.Message}");
            if (ex.Source != null)
            {
                result.AppendLine($"Source: {ex.Source}");
            }

            var propInfoList = ex.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (propInfoList != null)
            {
                foreach (var propInfo in propInfoList)
                {
                    // Properties named Message, Source, InnerException, Data or StackTrace
                    // (ignoring case) are skipped here, since they are printed separately or left
                    // out. Others, such as HResult or TargetSite, become "Name: value" lines.
                    if (!propInfo.CanRead || (!propInfo.Name.Equals("Message", StringComparison.CurrentCultureIgnoreCase)
                        && !propInfo.Name.Equals("Source", StringComparison.CurrentCultureIgnoreCase)
                        && !propInfo.Name.Equals("InnerException", StringComparison.CurrentCultureIgnoreCase)
                        && !propInfo.Name.Equals("Data", StringComparison.CurrentCultureIgnoreCase)
                        && !propInfo.Name.Equals("StackTrace", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        try
                        {
                            string val;
                            // Null or empty values produce no line, and a getter that throws is
                            // reported to the console while the loop goes on with the next
                            // property.
                            if (!string.IsNullOrEmpty(val = Convert.ToString(propInfo.GetValue(ex, null))))
                            {
                                result.AppendLine($"{propInfo.Name}: {val}");
                            }
                        }
                        catch (Exception propEx)
                        {
                            Console.WriteLine($"{propEx.GetType()}: {propEx.Message}");
                        }
                    }
                }
            }
            if (ex.StackTrace != null)
            {
                result.AppendLine($"StackTrace: {ex.StackTrace}");
            }
            // Recursion goes one level per inner exception, each introduced by a blank line and an
            // "InnerException>>" marker.
            if (ex.InnerException != null)
            {
                result.AppendLine();
                result.AppendLine("InnerException>>");
                ToStringRecursive(ex.InnerException, ref result);
            }
        }

        /// <summary>
        /// Checks ex itself first, then each inner exception, and returns the first that is a T, or
        /// null. The return type is Exception, so callers cast.
        /// </summary>
        public static Exception FindException<T>(Exception ex)
        {
            while (ex != null)
            {
                if (ex is T)
                {
                    return ex;
                }
                ex = ex.InnerException;
            }
            return null;
        }

        /// <summary>
        /// Returns ex itself when it has no inner exception, and null for null input.
        /// </summary>
        public static Exception GetLastInnerException(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex;
        }
    }
}
