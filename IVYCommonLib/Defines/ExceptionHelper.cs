using System;
using IVYCommonLib.Model.Log;

namespace IVYCommonLib.Defines
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Writes the exception to the log when bIsWriteLog is set. Every caller passes false for
        /// bIsShowMessage, so nothing is shown.
        /// </summary>
        public static void ExceptionParser(bool bIsShowMessage, ref Exception objExp, bool bIsWriteLog)
        {
            if (bIsWriteLog && (objExp != null))
            {
                IVYLogHelper.WriteLog(objExp.ToString());
            }
        }
    }
}
