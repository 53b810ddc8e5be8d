/*
 * Defines a small exception family for the scanner. DRException derives from Exception, and
 * HTTPException, FileIOException and APIException each derive from it, so a single catch of
 * DRException takes all four. Every type offers the usual three constructors, which only pass the
 * message and inner exception to the base and add no state.
 */
using System;

namespace ValleMex.Scanner
{
    public class DRException : Exception
    {
        #region Constructors
        public DRException() : base() { }
        public DRException(string message) : base(message) { }
        public DRException(string message, Exception inner) : base(message, inner) { }
        #endregion
    }

    public class HTTPException : DRException
    {
        #region Constructors
        public HTTPException() : base() { }
        public HTTPException(string message) : base(message) { }
        public HTTPException(string message, Exception inner) : base(message, inner) { }
        #endregion
    }

    public class FileIOException : DRException
    {
        #region Constructors
        public FileIOException() : base() { }
        public FileIOException(string message) : base(message) { }
        public FileIOException(string message, Exception inner) : base(message, inner) { }
        #endregion
    }

    /// <summary>
    /// Adds nothing to DRException, so only its type tells it apart from the others.
    /// </summary>
    public class APIException : DRException
    {
        #region Constructors
        public APIException() : base() { }
        public APIException(string message) : base(message) { }
        public APIException(string message, Exception inner) : base(message, inner) { }
        #endregion
    }
}
