/*
 * Declares the user-cancellation exception and the reply record, where a zero status byte means
 * success.
 */
using System;

namespace SmartClone.Protocol {
    public class CancelledException : Exception { public CancelledException() : base("Operation cancelled by user") {} }

    public class Reply {
        public byte Cmd, Status;
        public byte[] Data;
        public bool Ok { get { return Status == 0; } }
    }
}
