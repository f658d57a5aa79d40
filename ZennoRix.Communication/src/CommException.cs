using System;

namespace ZennoRix.Communication
{
    /// <summary>
    /// A failure of a link. The kinds below derive from it, so one catch takes them all.
    /// </summary>
    public class CommException : Exception
    {
        public CommException(string a_message) : base(a_message) { }
    }

    public class CommClosedException : CommException
    {
        public CommClosedException() : base("The link is closed") { }
    }

    public class CommTimeoutException : CommException
    {
        public CommTimeoutException() : base("No reply in time") { }
    }

    public class CommInvalidAnswerException : CommException
    {
        public CommInvalidAnswerException() : base("Invalid reply") { }
    }

    public class CommRutimeErrException : CommException
    {
        public CommRutimeErrException() : base("Runtime error on the link") { }
    }

    public class CommDiscoverException : CommException
    {
        public CommDiscoverException(string a_message) : base(a_message) { }
    }
}
