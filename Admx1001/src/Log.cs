/*
 * Keeps five bounded in-memory message queues, one per message category, where each entry holds a
 * priority, a local timestamp string and the text. AddMessage is the only writer. Under a shared
 * mutex it appends to the queue chosen by the type, drops the oldest entry once a queue passes
 * 200, and also forwards Status and Error texts to StatusMessage, whose static event passes them
 * to any subscriber. Readers fetch one entry by index or a copied array for a category, and
 * ClearMessages empties every queue, both under the same mutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Admx1001
{
    /// <summary>
    /// The values are distinct bits so they can be combined, and All is the OR of the five
    /// categories, but only the single-bit categories have a queue in Log.
    /// </summary>
    public enum MessageType : int
    {
        [Description("")]
        None = 0x00,
        [Description("BoardStatus")]
        BoardStatus = 0x01,
        [Description("AcquisitionCommand")]
        AcquisitionCommand = 0x02,
        [Description("SourceCommand")]
        SourceCommand = 0x04,
        [Description("Error")]
        Error = 0x08,
        [Description("Status")]
        Status = 0x10,
        [Description("ALL")]
        All = (BoardStatus | AcquisitionCommand | SourceCommand | Error | Status)
    };

    public static class Log
    {
        static int MaxListCapacity = 200;
        /// <summary>
        /// The initial capacity equals the cap that AddMessage keeps, and each tuple holds
        /// priority, timestamp text and message in that order.
        /// </summary>
        static List<Tuple<uint, String, String>> ErrorMessage = new List<Tuple<uint, String, String>>(MaxListCapacity);
        static List<Tuple<uint, String, String>> SourceCommandMessage = new List<Tuple<uint, String, String>>(MaxListCapacity);
        static List<Tuple<uint, String, String>> AcquisitionCommandMessage = new List<Tuple<uint, String, String>>(MaxListCapacity);
        static List<Tuple<uint, String, String>> BoardStatusMessage = new List<Tuple<uint, String, String>>(MaxListCapacity);
        static List<Tuple<uint, String, String>> FunctionMessage = new List<Tuple<uint, String, String>>(MaxListCapacity);
        /// <summary>
        /// Maps each single-bit type to its queue; None and All have no entry, so looking them up
        /// here throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<MessageType, List<Tuple<uint, String, String>>> MessageQueueMap =
    new Dictionary<MessageType, List<Tuple<uint, String, String>>>()
    {
                    {MessageType.BoardStatus, BoardStatusMessage},
                    {MessageType.AcquisitionCommand, AcquisitionCommandMessage},
                    {MessageType.SourceCommand, SourceCommandMessage},
                    {MessageType.Error, ErrorMessage },
                    {MessageType.Status, FunctionMessage },
    };

        /// <summary>
        /// Serializes AddMessage, ClearMessages and the readers across threads; a Mutex is reentrant for the thread
        /// that owns it, so a status handler that logs again on the same thread does not block
        /// itself.
        /// </summary>
        private static Mutex MessageQueueLock = new Mutex();

        public static void AddMessage(MessageType messageType, uint messagePriority, String message)
        {
            MessageQueueLock.WaitOne();
            // Status and Error texts reach the status event even when empty, so an empty string
            // updates subscribers without adding a log entry; the event runs on the caller's
            // thread while the mutex is held.
            if (messageType == MessageType.Status || messageType == MessageType.Error)
            {
                StatusMessage.SetStatus(message);
            }
            if (String.Compare(message, "") != 0)
            {
                // The timestamp uses a 12-hour clock with milliseconds and an AM/PM marker, taken
                // from local time.
                MessageQueueMap[messageType].Add(Tuple.Create(messagePriority, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"), message));
                // The cap is applied after the add: a 201st entry briefly makes the count 201,
                // then index 0, the oldest, is removed to leave 200.
                if (MessageQueueMap[messageType].Count > MaxListCapacity)
                {
                    MessageQueueMap[messageType].RemoveAt(0);
                }
            }

            MessageQueueLock.ReleaseMutex();
        }

        public static void ClearMessages()
        {
            MessageQueueLock.WaitOne();
            ErrorMessage.Clear();
            BoardStatusMessage.Clear();
            AcquisitionCommandMessage.Clear();
            SourceCommandMessage.Clear();
            FunctionMessage.Clear();
            MessageQueueLock.ReleaseMutex();
        }
        public static Tuple<uint, String, String> GetMessage(MessageType queueType, int idx)
        {
            // Index 0 is the oldest entry still kept, and an index at or past the queue's count
            // throws ArgumentOutOfRangeException.
            MessageQueueLock.WaitOne();
            try
            {
                return MessageQueueMap[queueType][idx];
            }
            finally
            {
                MessageQueueLock.ReleaseMutex();
            }
        }
        public static Tuple<uint, String, String>[] GetMessageArray(MessageType queueType)
        {
            // ToArray returns a copy, so later AddMessage calls do not change the array the caller
            // holds.
            MessageQueueLock.WaitOne();
            try
            {
                return MessageQueueMap[queueType].ToArray();
            }
            finally
            {
                MessageQueueLock.ReleaseMutex();
            }
        }
    }


    /// <summary>
    /// Relays status text through a static event; Log.AddMessage calls SetStatus for every Status
    /// and Error message.
    /// </summary>
    public static class StatusMessage
    {
        public class StatusEventArgs : EventArgs
        {
            public String statusMsg;
            public StatusEventArgs(String msg)
            {
                statusMsg = msg;
            }
        }
        public static event EventHandler<StatusEventArgs> StatusMessageNotified;

        private static void OnStatusMessageNotified(StatusEventArgs e)
        {
            // Copying the delegate first means that a subscriber removed by another thread between
            // the null check and the call cannot cause a null invocation; the sender is null
            // because the class is static.
            EventHandler<StatusEventArgs> handler = StatusMessageNotified;
            handler?.Invoke(null, e);
        }

        public static void SetStatus(String statusMsg)
        {
            OnStatusMessageNotified(new StatusEventArgs(statusMsg));
        }
    }
}
