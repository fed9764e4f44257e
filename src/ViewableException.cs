using System;

namespace Framework.Core.ApplicationException
{
    /// <summary>
    /// A failure whose message may be shown to the caller; its error code is only logged.
    /// </summary>
    public class ViewableException : Exception
    {
        #region CONSTRUCTORS

        public ViewableException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        #endregion CONSTRUCTORS

        #region MEMBERS

        public int ErrorCode { get; }

        #endregion MEMBERS
    }
}
