/*
 * Implements IEmailSender with two paths. Queued messages go into a bounded list and are sent in
 * turn through SendAsync: OnMailSent drops or keeps the head, and CheckQueue starts the next one.
 * Assigning ServerParams runs a small state machine: any send in flight is cancelled, then
 * OnEnterCancelled installs the new parameters and a new client, and the queue resumes. Blocking
 * sends use a separate short-lived client built from the latest parameters and poll until it
 * finishes, honouring a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.Threading;
using System.ComponentModel;

namespace CommonHandlers.EmailSender
{    
    /// <summary>
    /// Sends queued messages one at a time through one SmtpClient at a time, and all state is
    /// guarded by locking ToSend. ToSend[0] is the message in flight and stays at the head until its
    /// SendCompleted arrives.
    /// </summary>
    public class QueuedEmailSender : IEmailSender
    {
        /// <summary>
        /// IDLE: nothing in flight. SENDING: the head was passed to SendAsync. CANCELLING: a cancel
        /// was requested and its SendCompleted is awaited. CANCELLED: set only briefly, since
        /// OnEnterCancelled returns the state to IDLE.
        /// </summary>
        private enum STATE
        {
            IDLE,
            SENDING,
            CANCELLING,
            CANCELLED
        }
        /// <summary>
        /// Parameters of the client in use; SendMail reads them, so ServerParams must be assigned
        /// before the first SendMail.
        /// </summary>
        private SmtpParams _Params;
        private STATE State = STATE.IDLE;
        /// <summary>
        /// Most recently assigned parameters; they take effect at the next client rebuild and are
        /// used directly by blocking sends.
        /// </summary>
        private SmtpParams ParamsToSet;
        public SmtpParams ServerParams
        {
            get
            {
                return _Params;
            }
            // When idle the client is rebuilt at once; when sending, the rebuild waits for the
            // cancelled send to complete. If a cancel is already pending, nothing more happens,
            // and the later rebuild picks up this newest value.
            set
            {
                lock (ToSend)
                {
                    this.ParamsToSet = value;
                    CancelAsync();
                }
            }
        }

        SmtpClient SmtpTarget = new SmtpClient();
        private List<MailMessage> ToSend = new List<MailMessage>();
        private SendCompletedEventHandler onSentDelegate;
        IDebugLogWrapper _debugLog;

        public QueuedEmailSender( IDebugLogWrapper debug_log )
        {
            _debugLog = debug_log;

            // Kept in a field so the same handler can be detached from the old client before
            // disposal and attached to each new one.
            onSentDelegate = new SendCompletedEventHandler(OnMailSent);
            SmtpTarget.SendCompleted += onSentDelegate;

        }

        void OnMailSent(object sender, AsyncCompletedEventArgs e)
        {
            // AsyncSend passes this instance as the user token; any other token is logged and the
            // event is ignored.
            if (!(e.UserState is QueuedEmailSender))
            {
                _debugLog.AssertAndLog("Object is not MailSender type", null);
                return;
            }            
            lock (ToSend)
            {
                var this_msg = ToSend[0];
                // A cancelled message is not removed, so CheckQueue below resends it through the
                // rebuilt client. Mono reports a cancelled send as one that completed, so any
                // completion while CANCELLING counts as the cancelled one.
                if (e.Cancelled || State == STATE.CANCELLING)
                {
                    if (State != STATE.CANCELLING)
                        _debugLog.AssertAndLog("Wrong cancel process", null);                    
                    _debugLog.Write(0, "EmailSender", "Message cancelled:" + this_msg.Subject);
                    State = STATE.CANCELLED;
                    this.OnEnterCancelled();
                }
                else if (e.Error != null)
                {
                    // A failed message is dropped, not retried.
                    _debugLog.AssertAndLog("Mail send error:" + this_msg.Subject, e.Error);
                    ToSend.RemoveAt(0);
                }
                else
                {
                    _debugLog.Write(0, "EmailSender", "MessageSent:" + this_msg.Subject);
                    ToSend.RemoveAt(0);
                }
                // Mono's SmtpClient refuses a new SendAsync until its SendCompleted handlers have
                // returned, so the next message goes through a new client with the same parameters.
                if (State != STATE.IDLE)
                    this.OnEnterCancelled();
            }
            // Called after the lock is released; CheckQueue takes the lock again to start the next
            // message.
            this.CheckQueue();
        }

        private void CheckQueue()
        {
            lock (ToSend)
            {
                // Stops as soon as one send starts or the list is empty. A message whose SendAsync
                // throws is removed and the next head is tried.
                while (State == STATE.IDLE && ToSend.Count != 0)
                {
                    var msg = ToSend[0];
                    // If SendAsync throws, the message is dropped like a failed send and the next
                    // one is tried.
                    if (this.AsyncSend(msg))
                    {
                        State = STATE.SENDING;                        
                    }
                    else
                    {
                        ToSend.RemoveAt(0);
                    }
                }
            }
        }

        private bool AsyncSend(MailMessage msg)
        {
            try
            {
                SmtpTarget.SendAsync(msg, this);
                return true;
            }
            catch (Exception ex)
            {
                _debugLog.AssertAndLog("Can't send e-mail.", ex);                
            }
            return false;
        }

        /// <summary>
        /// From IDLE the client is rebuilt immediately. From SENDING the client is asked to cancel,
        /// and the rebuild happens in OnMailSent. In CANCELLING or CANCELLED nothing is done.
        /// </summary>
        private void CancelAsync()
        {
            lock (ToSend)
            {
                switch (State)
                {
                    case STATE.IDLE:
                        State = STATE.CANCELLED;
                        this.OnEnterCancelled();
                        break;
                    case STATE.SENDING:
                        SmtpTarget.SendAsyncCancel();
                        State = STATE.CANCELLING;
                        break;
                }
            }
        }

        /// <summary>
        /// Without a host, the returned client keeps its defaults: port, SSL and credentials from
        /// param are not applied. A null param throws.
        /// </summary>
        private static SmtpClient createClient(SmtpParams param)
        {
            SmtpClient sc = new SmtpClient();
            if (!string.IsNullOrEmpty(param.Host))
            {
                sc.Host = param.Host;
                sc.Port = param.Port;
                sc.EnableSsl = param.EnableSSL;
                sc.Credentials = new NetworkCredential(param.MailAuthLogin, param.MailAuthPassword);
            }
            return sc;
        }

        /// <summary>
        /// Called with the ToSend lock held. The handler is detached before Dispose so the old
        /// client no longer reaches OnMailSent, and IDLE at the end lets CheckQueue send again.
        /// </summary>
        private void OnEnterCancelled()
        {
            _Params = ParamsToSet;
            SmtpTarget.SendCompleted -= onSentDelegate;
            SmtpTarget.Dispose();
            SmtpTarget = createClient(_Params);
            SmtpTarget.SendCompleted += onSentDelegate;
            State = STATE.IDLE;
        }

        /// <summary>
        /// Reflects the client in use, so newly assigned parameters show here only after the
        /// rebuild.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return SmtpTarget.Port != 0 && !string.IsNullOrEmpty(SmtpTarget.Host);
            }
        }

        /// <summary>
        /// The From address is the configured sender, or a fixed fallback if none is set. Each call
        /// adds a new random Message-ID header. The send type then selects the queued or blocking
        /// path.
        /// </summary>
        public void SendMail( MailMessage msg, SendType send_type, CancellationToken ct )
        {            
            if (msg.From == null && !string.IsNullOrEmpty(_Params.MailAddressFrom) )
            {
                msg.From = new MailAddress(_Params.MailAddressFrom);
            }
            if (msg.From == null)
            {
                msg.From = new MailAddress("solrovan@example.com");
            }
            msg.Headers.Add("Message-ID", $"<{Guid.NewGuid()}@notify.solrovan.ru>");
            if ( send_type == SendType.Queue)
            {
                Queue(msg);
            }
            else
            {
                SendBlocking(msg, ct);
            }
        }

        private void Queue( MailMessage msg )
        {
            lock (ToSend)
            {
                // The check is Count > 500 and includes the message in flight, so the list can
                // reach 501: at 500 one more is added, and the next one is rejected and only
                // logged.
                if (ToSend.Count > 500)
                {
                    _debugLog.Write(3, "EmailSender", "More than 500 messages are in queue. Message rejected:" + msg.Subject);
                }
                else
                {
                    ToSend.Add(msg);                    
                }
            }
            this.CheckQueue();
        }

        private void SendBlocking(MailMessage msg, CancellationToken ct)
        {
            // Uses ParamsToSet, so a blocking send already goes through newly assigned parameters
            // while the queued client may still use the old ones.
            using (var sender = createClient(ParamsToSet))
            {
                Exception resultException = null;
                // Records the outcome for the rethrow below: cancellation becomes
                // OperationCanceledException, and an SMTP error is kept as is.
                sender.SendCompleted += (obj, e) =>
                {
                    if (e.Cancelled)
                    {
                        _debugLog.Write(0, "EmailSender", "Message cancelled:" + msg.Subject);
                        resultException = new OperationCanceledException("Operation cancelled");
                        return;
                    }
                    if (e.Error != null)
                    {
                        _debugLog.AssertAndLog("Mail send error:" + msg.Subject, e.Error);
                        resultException = e.Error;
                    }
                    else
                    {
                        _debugLog.Write(0, "EmailSender", "MessageSent:" + msg.Subject);
                        resultException = null;
                    }
                };
                // Cancelling the token cancels this client's send; the registration is removed
                // when the block exits.
                using (var cancellationRegistration = ct.Register(() => sender.SendAsyncCancel()))
                {
                    var task = sender.SendMailAsync(msg);                        
                    // Polls every 50 ms. If the task faults or is cancelled, Wait(0) throws an
                    // AggregateException out of this loop.
                    do
                    {
                        Thread.Sleep(50);
                    }
                    while (!task.Wait(0));
                    // Rethrows the failure recorded by the SendCompleted handler.
                    if (resultException != null)
                        throw resultException;
                }
            }
        }

    }
}
