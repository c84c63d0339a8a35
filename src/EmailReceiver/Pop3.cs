/*
 * Reads mail from a POP3 mailbox through OpenPop's Pop3Client. Each call catches its own
 * exceptions and reports them through an out string instead of throwing. PopClient keeps one
 * client for its whole life: Connect (connect, then authenticate) must succeed before the count,
 * header, raw-message and delete calls, and Disconnect ends the session. Headers are wrapped in
 * MsgHeaderSimple, which turns a missing header or address list into an empty string. Raw messages
 * become text through the encoding chosen by a Coding value.
 */
using System;
using System.Linq;
using System.Text;
using OpenPop.Pop3;
using System.Net.Mail;
using OpenPop.Mime;
using OpenPop.Mime.Decode;
using OpenPop.Mime.Header;

namespace CommonHandlers.EmailReceiver
{
    /// <summary>
    /// Read-only view of a message header that still answers with empty strings when it wraps null,
    /// so a failed fetch can be read like a successful one.
    /// </summary>
    public class MsgHeaderSimple
    {
        private readonly MessageHeader _msgHeader;

        /// <summary>
        /// Null is accepted here; GetMessageHeader passes null after an error.
        /// </summary>
        public MsgHeaderSimple(MessageHeader msg_header)
        {
            _msgHeader = msg_header;
        }

        public string Sender
        {
            get
            {
                if (_msgHeader is null)
                {
                    return String.Empty;
                }
                if (_msgHeader.From is null)
                {
                    return String.Empty;
                }
                return _msgHeader.From.ToString();
            }
        }

        public string Receiver
        {
            get
            {
                if (_msgHeader is null)
                {
                    return String.Empty;
                }
                if (_msgHeader.To is null)
                {
                    return String.Empty;
                }
                // Each recipient's text form joined with semicolons, for example two recipients
                // give "first;second" with no spaces.
                return string.Join<RfcMailAddress>(";", _msgHeader.To);
            }
        }

        public string Subject
        {
            get
            {
                if (_msgHeader is null)
                {
                    return String.Empty;
                }
                // Unlike Sender and Receiver, a present header with a null Subject passes that
                // null through.
                return _msgHeader.Subject;
            }
        }
    }

    /// <summary>
    /// Selects how GetRawMessage turns message bytes into text; DEFAULT leaves Encoding.Default in
    /// place.
    /// </summary>
    public enum Coding
    {
        DEFAULT,
        KOI8,
        WINDOWS_1251,
        UTF8,
        UTF16_LE,
        UTF16_BE
    }

    public class Pop3Params : IEquatable<Pop3Params>
    {
        public string Host;
        public ushort Port;
        public bool EnableSSL;        
        public string MailAuthLogin;
        public string MailAuthPassword;        

        /// <summary>
        /// Compares every field, including the password, with ordinary string and value equality; a
        /// null argument is never equal.
        /// </summary>
        public bool Equals(Pop3Params other)
        {
            if (other is null)
            {
                return false;
            }
            if (Host != other.Host)
            {
                return false;
            }
            if (Port != other.Port)
            {
                return false;
            }
            if (EnableSSL != other.EnableSSL)
            {
                return false;
            }            
            if (MailAuthPassword != other.MailAuthPassword)
            {
                return false;
            }
            if (MailAuthLogin != other.MailAuthLogin)
            {
                return false;
            }            
            return true;
        }

        public bool ValidToUse
        {
            get
            {
                // Only the address is checked, not the login: Host "pop.host" with Port 0 gives
                // false, and any non-empty Host with a non-zero Port gives true.
                return !string.IsNullOrEmpty(Host) && Port != 0;
            }
        } 
    }

    public class PopClient
    {
        private readonly Pop3Params _pop3Params = null;
        private readonly Coding _coding;
        private Pop3Client _pop3Client = new Pop3Client();

        public PopClient(Pop3Params pop3_params, Coding coding)
        {
            // Stored as given; a null here only surfaces in Connect, where the null access is
            // caught and returned as the error message.
            _pop3Params = pop3_params;
            _coding = coding;
        }

        /// <summary>
        /// Returns false with the exception text if either step throws, so after a login failure
        /// the connect step may already have succeeded.
        /// </summary>
        public bool Connect(out string msg )
        {
            msg = String.Empty;
            try
            {                
                _pop3Client.Connect(_pop3Params.Host, _pop3Params.Port, _pop3Params.EnableSSL);                                
                _pop3Client.Authenticate(_pop3Params.MailAuthLogin, _pop3Params.MailAuthPassword, AuthenticationMethod.UsernameAndPassword);
            }
            catch ( Exception ex )
            {                
                msg = ex.Message;
                return false;
            }
            return true;
        }

        public MsgHeaderSimple GetMessageHeader(int msg_num, out string msg)
        {
            msg = String.Empty;
            try
            {
                // Fetches only the header of message msg_num, not the body.
                return new MsgHeaderSimple (_pop3Client.GetMessageHeaders(msg_num));                
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            // On failure the caller still gets a usable wrapper, whose properties give empty
            // strings, and msg holds the reason.
            return new MsgHeaderSimple(null);
        }

        public string GetRawMessage( int msg_num, out string msg)
        {
            msg = String.Empty;
            try
            {
                var bytes = _pop3Client.GetMessageAsBytes(msg_num);
                // Stays Encoding.Default unless _coding names another one. If the runtime cannot
                // supply the koi8-r or windows-1251 code page, GetEncoding throws and the method
                // returns an empty string with msg set.
                var encoding = Encoding.Default;
                switch (_coding)
                {
                    case Coding.KOI8:
                        encoding = Encoding.GetEncoding("koi8-r");
                        break;
                    case Coding.WINDOWS_1251:
                        encoding = Encoding.GetEncoding("windows-1251");                        
                        break;
                    case Coding.UTF8:
                        encoding = Encoding.UTF8;
                        break;
                    case Coding.UTF16_LE:
                        encoding = Encoding.Unicode;
                        break;
                    case Coding.UTF16_BE:
                        encoding = Encoding.BigEndianUnicode;
                        break;
                }
                // The whole message, headers included, is decoded with this single encoding.
                return encoding.GetString(bytes);                
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            // An empty result is also what a failure gives, so callers must check msg to tell the
            // two apart.
            return String.Empty;
        }

        public int GetMessageCount(out string msg)
        {
            msg = String.Empty;
            try
            {
                return _pop3Client.GetMessageCount();
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            // Zero also means an empty mailbox; only a non-empty msg marks an error.
            return 0;
        }

        public bool DeleteMessage(int msg_num, out string msg)
        {
            msg = String.Empty;
            try
            {                
                // In POP3 a delete only marks the message, and the server removes it when the
                // session ends with QUIT.
                _pop3Client.DeleteMessage(msg_num);
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// All errors are swallowed, so this can be called even after a failed Connect.
        /// </summary>
        public void Disconnect()
        {
            try
            {                
                _pop3Client.Disconnect();                
            }
            catch ( Exception)
            {                
            }
        }
    }

}
