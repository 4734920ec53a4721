/*
 * An exception that carries a stable code, also used as its Message, plus a Hebrew text for the
 * user. The second constructor keeps the underlying exception as InnerException.
 */
using System;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class BootstrapFailure : Exception {
        internal string Code { get; private set; }
        internal string UserMessageHebrew { get; private set; }

        internal BootstrapFailure(string code, string userMessageHebrew)
            : base(code) {
            Code = code;
            UserMessageHebrew = userMessageHebrew;
        }

        internal BootstrapFailure(string code, string userMessageHebrew, Exception inner)
            : base(code, inner) {
            Code = code;
            UserMessageHebrew = userMessageHebrew;
        }
    }
}
