/*
 * Checks the ExceptionEx helpers for flattening an exception tree into text, finding an exception
 * of a given type in an inner-exception chain, and finding the innermost exception.
 */
using System;
using System.IO;
using Xunit;

namespace HardwareAgentAdmin.Tests
{
    public class ExceptionExTests
    {
        [Fact]
        public void ToStringRecursiveFlattensAggregatesAndFollowsInnerExceptions()
        {
            // An aggregate holding an exception with an inner exception, plus a nested aggregate,
            // so both flattening and inner-exception following are exercised.
            var nested = new AggregateException("outer",
                new InvalidOperationException("first", new IOException("disk gone")),
                new AggregateException("middle", new TimeoutException("second")));

            string text = nested.ToStringRecursive();

            // The expected text starts with the first leaf, leaves out the aggregates' own
            // messages, marks inner exceptions with "InnerException>>" and a newline, and
            // separates leaves with a blank line.
            Assert.StartsWith("System.InvalidOperationException: first", text);
            Assert.Contains("InnerException>>" + Environment.NewLine + "System.IO.IOException: disk gone", text);
            Assert.Contains(Environment.NewLine + Environment.NewLine + "System.TimeoutException: second", text);
            Assert.DoesNotContain("outer", text);
            Assert.DoesNotContain("middle", text);
        }

        [Fact]
        public void FindExceptionReturnsFirstOfTypeAlongTheChain()
        {
            var inner = new IOException("inner");
            var outer = new InvalidOperationException("outer", new IOException("middle", inner));

            // The search starts at the exception passed in, which is why Exception matches outer.
            // It returns the first match going inward, "middle" rather than "inner", or null when
            // nothing matches.
            Assert.Equal("middle", ExceptionEx.FindException<IOException>(outer).Message);
            Assert.Same(outer, ExceptionEx.FindException<Exception>(outer));
            Assert.Null(ExceptionEx.FindException<TimeoutException>(outer));
        }

        [Fact]
        public void GetLastInnerExceptionReturnsInnermost()
        {
            var inner = new IOException("inner");
            var single = new TimeoutException("alone");

            // An exception with no inner exception returns itself, and null input gives null.
            Assert.Same(inner, ExceptionEx.GetLastInnerException(new Exception("outer", new Exception("middle", inner))));
            Assert.Same(single, ExceptionEx.GetLastInnerException(single));
            Assert.Null(ExceptionEx.GetLastInnerException(null));
        }
    }
}
