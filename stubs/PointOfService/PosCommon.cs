// Replacement for the part of Microsoft's POS for .NET (Microsoft.PointOfService) that every
// device shares: PosCommon and the small types of its calls. No registry serves POS for .NET.
// What a simulated device prints or shows goes to standard output, one line each, after the
// device's tag (FP, LD, CD).
using System;

namespace Microsoft.PointOfService
{
    public abstract class PosCommon
    {
        private readonly string _tag;
        private readonly string _hardwarePath;

        protected PosCommon(string tag, string hardwarePath)
        {
            _tag = tag;
            _hardwarePath = hardwarePath;
            State = "Closed";
        }

        public event EventHandler<StatusUpdateEventArgs> StatusUpdateEvent;

        public string State { get; private set; }
        public string PowerState { get { return "Online"; } }
        public bool DeviceEnabled { get; set; }
        public PowerNotification PowerNotify { get; set; }

        public virtual void Open()
        {
            State = "Idle";
            Print("open at " + _hardwarePath);
        }

        public void Claim(int timeout)
        {
        }

        public virtual void Close()
        {
            DeviceEnabled = false;
            State = "Closed";
            Print("closed");
        }

        /// <summary>
        /// A device's own function, named by data; a device that has none refuses it.
        /// </summary>
        public virtual DirectIOData DirectIO(int command, int data, object obj)
        {
            throw Refused("Unknown DirectIO function 0x" + data.ToString("X"));
        }

        protected void OnStatusUpdate(int status)
        {
            if (StatusUpdateEvent != null)
                StatusUpdateEvent(this, new StatusUpdateEventArgs(status));
        }

        protected void Print(string text)
        {
            Console.WriteLine(_tag + " " + text);
        }

        /// <summary>
        /// 106 is the error code of a call that the device cannot take in its state.
        /// </summary>
        protected static PosControlException Refused(string message)
        {
            return new PosControlException(message, 106);
        }
    }

    public class StatusUpdateEventArgs : EventArgs
    {
        public StatusUpdateEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }

    public class DirectIOData
    {
        public DirectIOData(int data, object obj)
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; private set; }
        public object Object { get; private set; }
    }

    public enum PowerNotification
    {
        Disabled
    }

    public class PosControlException : Exception
    {
        public PosControlException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
        public int ErrorCodeExtended { get; private set; }
    }

    /// <summary>
    /// The library's own logging switch; this replacement writes no log of its own.
    /// </summary>
    public static class Logger
    {
        public static bool Enabled { get; set; }
    }
}
