/*
 * Entry-and-exit tracer labelled with the calling method. GetInstance returns null when tracing is
 * off, so no object is created and no stack is walked. Otherwise the constructor logs the entry
 * via CommonUtil.MethodName, which passes over frames whose class name contains Tracer or
 * CommonUtil to reach the caller.
 */
namespace Aldetix.AuskeyManager.Shared
{
    internal class TracerM : Tracer
    {
        public static TracerM GetInstance()
        {
            return !IsActive ? null : new TracerM();
        }

        public static TracerM GetInstance(string text)
        {
            return !IsActive ? null : new TracerM(text);
        }

        public static TracerM GetInstance(string text, string inText, string outText)
        {
            return !IsActive ? null : new TracerM(text, inText, outText);
        }

        private TracerM(string text, string inText, string outText) : base(text, inText, outText)
        {
            if (!IsActive)
            {
                return;
            }
            WriteEntry(CommonUtil.MethodName());
        }

        private TracerM(string text) : this(text, string.Empty, string.Empty)
        {
        }

        private TracerM() : this(string.Empty, string.Empty, string.Empty)
        {
        }
    }
}
