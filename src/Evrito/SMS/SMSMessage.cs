using System;

namespace Evrito.SMS
{
    /// <summary>
    /// Basic Class that represents a Short Message Service Message
    /// </summary>
    public class SMSMessage
    {
        #region public Enums
        /// <summary>
        /// Different mode of SMS
        /// </summary>
        public enum SMSMode
        {
            Unknown = -1,
            Redone_Smart = 0,
            Informel_PageServer = 1,
            Incomming_Message = 2
        }
        #endregion

        #region privates members
        string _message;
        ulong _id;
        string _number;
        string _extendedID;
        DateTime _createdTime;
        #endregion

        #region public members
        /// <summary>
        /// Message to be send.
        /// </summary>
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        /// <summary>
        /// id identify this Message
        /// </summary>
        public ulong ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Phonenumber where the message is to be send.
        /// </summary>
        public string Number
        {
            get
            {
                return _number;
            }
            set
            {
                _number = value;
            }
        }

        /// <summary>
        /// arbitrary extended id field
        /// </summary>
        public string ExtendedID
        {
            get
            {
                return _extendedID;
            }
            set
            {
                _extendedID = value;
            }
        }

        /// <summary>
        /// create Time of the Object for Tracing Purpose
        /// </summary>
        public DateTime CreatedTime
        {
            get
            {
                return _createdTime;
            }
            set
            {
                _createdTime = value;
            }
        }

        /// <summary>
        /// The mode the attribute data holds
        /// </summary>
        public SMSMode Mode;
        #endregion

        #region constructors
        /// <summary>
        /// constructs an empty SMSMessage
        /// </summary>
        public SMSMessage()
        {

        }

        /// <summary>
        /// constructs an SMSMessage
        /// </summary>
        /// <param name="message">Message to send</param>
        /// <param name="number">Phonenumber where the message is to be send</param>
        /// <param name="id">id identify this Message</param>
        /// <param name="mode">data mode the class instance represents</param>
        public SMSMessage(string message, string number, ulong id, SMSMode mode)
        {
            // A null or empty message text is rejected before any field is set, so no instance is
            // built without text.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException(StringTable.bai(7689));
            }

            this.Message = message;
            this.ID = id;
            this.Mode = mode;
            // The number is normalized once here; the Number setter itself stores values
            // unchanged.
            this.Number = SplitLongNumber(number);
            // CreatedTime uses local time, not UTC, so it follows the host clock and time zone.
            this.CreatedTime = DateTime.Now;
            // This overload always leaves ExtendedID null; use the other constructor to set it.
            this.ExtendedID = null;
        }

        /// <summary>
        /// constructs an SMSMessage
        /// </summary>
        /// <param name="message">Message to send</param>
        /// <param name="number">Phonenumber where the message is to be send</param>
        /// <param name="id">id identify this Message</param>
        /// <param name="mode">data mode the class instance represents</param>
        public SMSMessage(string message, string number, ulong id, SMSMode mode, string extededID)
        {
            // Same check as the four-argument constructor, but it reports a different message
            // text.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException(StringTable.bai(6236));
            }

            this.Message = message;
            this.ID = id;
            this.Mode = mode;
            this.Number = SplitLongNumber(number);
            this.ExtendedID = extededID;
            this.CreatedTime = DateTime.Now;
        }
        #endregion

        /// <summary>
        /// Removes fixed parts from the number
        /// </summary>
        /// <param name="e">Number</param>
        /// <returns>String of new number</returns>
        private string SplitLongNumber(string e)
        {
            // The fixed parts are removed in this order, each pass on the result of the one
            // before, so a part can only match after earlier removals.
            e = e.Replace(StringTable.bai(6146), "");
            e = e.Replace(StringTable.bai(6557), "");
            e = e.Replace(StringTable.bai(6641), "");
            e = e.Replace(StringTable.bai(6649), "");
            e = e.Replace(StringTable.bai(6647), "");
            return e;
        }

        /// <summary>
        /// Maps a mode name to SMSMode; a name matching none of the three known values gives
        /// Unknown rather than an exception.
        /// </summary>
        public static SMSMode GETSMSMode(string mode)
        {
            if (string.Equals(mode, StringTable.bai(6506)))
            {
                return SMSMode.Redone_Smart;
            }

            if (string.Equals(mode, StringTable.bai(6504)))
            {
                return SMSMode.Informel_PageServer;
            }

            if (string.Equals(mode, StringTable.bai(6498)))
            {
                return SMSMode.Incomming_Message;
            }

            return SMSMode.Unknown;
        }
    }

}
