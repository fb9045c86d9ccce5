// Stand-in for the types of the office's CLI UNO bridge that Torlatix calls: only those members,
// written from their callers. The office behind them is stood in for in Office.cs.
using System;

namespace uno
{
    public struct Any
    {
        public Any(bool value)
            : this(typeof(bool), value)
        {
        }

        public Any(Type type, object value)
        {
            Type = type;
            Value = value;
        }

        public Type Type { get; }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }
}

namespace uno.util
{
    public static class Bootstrap
    {
        public static unoidl.com.sun.star.uno.XComponentContext bootstrap()
        {
            // Returns an in-process object at once, unlike the bridge's bootstrap, which starts an
            // office process and connects to it.
            return new Office();
        }
    }
}

namespace unoidl.com.sun.star.uno
{
    public interface XComponentContext
    {
        lang.XMultiServiceFactory getServiceManager();
    }
}

namespace unoidl.com.sun.star.beans
{
    public class PropertyValue
    {
        public string Name;
        public global::uno.Any Value;
    }
}

namespace unoidl.com.sun.star.lang
{
    public interface XMultiServiceFactory
    {
        object createInstance(string serviceName);
    }

    public interface XComponent
    {
        void dispose();
    }

    public class DisposedException : Exception
    {
        public DisposedException(string message)
            : base(message)
        {
        }
    }
}

namespace unoidl.com.sun.star.frame
{
    public interface XComponentLoader
    {
        lang.XComponent loadComponentFromURL(string url, string targetFrameName, int searchFlags,
                                             beans.PropertyValue[] arguments);
    }

    public interface XStorable
    {
        void storeToURL(string url, beans.PropertyValue[] arguments);
    }
}

namespace unoidl.com.sun.star.task
{
    public class ErrorCodeIOException : Exception
    {
        public ErrorCodeIOException(string message)
            : base(message)
        {
        }

        public int ErrCode;
    }
}
