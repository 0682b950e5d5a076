/*
 * Queues outgoing mail and sends it from a timer callback, and wraps the mail client's POP3
 * receive, unread-listing, mark-read and unread-count calls with logging. Producers call Enqueue
 * from any thread. Each timer tick stops the timer, drains the queue one item at a time through
 * SendQueuedMail, then restarts the timer. The queue object is the lock for enqueue and dequeue,
 * while a separate sync object keeps two drains from running at once.
 */
using System;
using Alarm;
using System.Collections.Generic;
using MailTools;
using System.Timers;
using ProviderDispatcher;

class MailWorker
{
    Mail mail = null;
    Queue<MailXML> smtpMailsQueue;
    Timer timerQueue;
    object _syncobj;

    public MailWorker()
    {
        // The lookup value is only the initial capacity, and the queue grows past it as needed.
        smtpMailsQueue = new Queue<MailXML>(ArrayLookup.GetInt(91));

        mail = new Mail();
        _syncobj = new object();
        // System.Timers.Timer repeats by default, so it could fire again while a drain is still
        // running; the handler guards against this.
        timerQueue = new Timer(ArrayLookup.GetDouble(5));

        timerQueue.Elapsed += new ElapsedEventHandler(this.TimerQueue_Elapsed);
        timerQueue.Start();
    }

    private void TimerQueue_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            // The timer is stopped before draining so ticks do not pile up during a long send. The
            // outer finally restarts it on every exit path, including the early return and
            // exceptions.
            timerQueue.Enabled = false;
            bool lockTaken = false;
            try
            {
                // TryEnter without a timeout returns at once, so a tick that finds another drain
                // in progress just exits.
                System.Threading.Monitor.TryEnter(_syncobj, ref lockTaken);
                if (!lockTaken)
                {
                    return;
                }
                if (smtpMailsQueue.Count > ArrayLookup.GetInt(7))
                {
                    Global.WriteLog(StringTable.bai(6694) + smtpMailsQueue.Count.ToString());
                }
                while (smtpMailsQueue.Count > 0)
                {
                    MailXML next;
                    // The queue lock is held only for the Dequeue, so Enqueue is not blocked while
                    // a mail is sent. The loop re-reads Count, so mails added during the drain go
                    // out in the same tick.
                    lock (smtpMailsQueue)
                    {
                        next = smtpMailsQueue.Dequeue();
                    }
                    SendQueuedMail(next);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(_syncobj);
                }
            }
            return;
        }
        catch (Exception ex)
        {
            // An exception from SendQueuedMail ends this drain. The mail already dequeued is not
            // put back, and the remaining mails wait for the next tick.
            Global.WriteException(StringTable.bai(6676), ex);
            return;
        }
        finally
        {
            if (!timerQueue.Enabled)
            {
                timerQueue.Start();
            }
        }
    }

    public void Enqueue(MailXML mailXml)
    {
        lock (smtpMailsQueue)
        {
            smtpMailsQueue.Enqueue(mailXml);
        }
    }

    internal int SendQueuedMail(MailXML mXml)
    {
        Tron.WriteToTron(StringTable.bai(7142) + Global.Cfg.NoChunking.ToString());
        // The GUID is formatted and uppercased as the message id. The number of mails still queued
        // is passed along with the chunking setting and the per-session limit, and SendMail's
        // integer code is returned unchanged.
        return mail.SendMail(mXml.GUID.ToString(StringTable.bai(7157)).ToUpper(), mXml.Server, mXml.Port, mXml.User, mXml.Pass, mXml.Timeout, mXml.To, mXml.From, mXml.Subject, mXml.Body, mXml.SSLMode, mXml.Auth, mXml.AttachmentFiles, smtpMailsQueue.Count, Global.Cfg.NoChunking, mXml, Global.Cfg.MaxQueueMessagesPerSMTPSession);
    }

    internal int ReceiveMail(MailXML mXml)
    {
        if (Global.Cfg.RemoveMailAfterWork)
        {
            // This overwrites the flag on the caller's object, so the change outlives this call.
            mXml.RemoveMail = 1;
        }
        int retGetMail = mail.GetPOP3Msg(mXml.Timeout, mXml.Server, mXml.Port, mXml.User, mXml.Pass, mXml.RemoveMail, mXml.SSLMode, mXml.Auth, Global.Cfg.EnableMailAttachmentForward);
        Global.WriteLog(StringTable.bai(7037) + retGetMail.ToString());
        return retGetMail;
    }

    internal string GetUnreadMail(MailXML mXml)
    {
        string templateString = mail.GetNewUnreadMail();
        Global.WriteLog(StringTable.bai(7003));
        return templateString;
    }

    internal int MarkAsRead(MailXML mXml)
    {
        bool tmpResult = mail.SetMailReaded(mXml.Token);
        Global.WriteLog(StringTable.bai(6125));
        // This maps the boolean result to 0 for success and -1 for failure.
        if (!tmpResult)
        {
            return -1;
        }
        return 0;
    }

    internal string GetUnreadCount(MailXML mXml)
    {
        int retCount;
        // The returned string and the out count are separate results, and only the count is
        // logged.
        string retVal = mail.GetUnreadedMailsCount(out retCount);
        Global.WriteLog(StringTable.bai(6099) + retCount.ToString());
        return retVal;
    }
}
