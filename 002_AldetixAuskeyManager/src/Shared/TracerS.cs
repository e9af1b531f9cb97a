/*
 * Entry-and-exit tracer without a method label: the entry line is '+' followed by text and inText.
 * Unlike TracerM, an instance is created even when tracing is off.
 */
using System;

namespace Aldetix.AuskeyManager.Shared
{
    internal class TracerS : Tracer
    {
        public TracerS(string text, string inText, string outText) : base(text, inText, outText)
        {
            if (!IsActive)
            {
                return;
            }
            WriteEntry(String.Empty);
        }

        public TracerS(string text) : this(text, String.Empty, String.Empty)
        {
        }

        public TracerS() : this(String.Empty, String.Empty, String.Empty)
        {
        }
    }
}
