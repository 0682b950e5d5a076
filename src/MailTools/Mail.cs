/*
 * Wraps one reusable MailBee SMTP client and one reusable POP3 client for a caller that sends
 * mail, polls a mailbox and then takes unread messages one at a time. SendMail configures and
 * sends a single message, then reports the outcome to a page server through NotifyPageServer.
 * GetPOP3Msg logs in and compares the server's UIDs with the set kept from the previous poll. It
 * downloads only unseen messages into the token-keyed messages dictionary, saves attachments that
 * match the forwarding rules and can delete what it read. GetNewUnreadMail, SetMailReaded and the
 * count method read and drain that dictionary. Only GetNextId takes the lock.
 */
using MailBee;
using MailBee.Mime;
using MailBee.Pop3Mail;
using MailBee.Security;
using MailBee.SmtpMail;
using CfgManagerLib;
using Helper;
using ProviderDispatcher;
using System;
using Alarm;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace MailTools
{
	/// <summary>
	/// Both clients are kept between calls and rebuilt only after an exception nulls them, so
	/// settings applied to them persist from one call to the next.
	/// </summary>
	public class Mail
	{
		/// <summary>
		/// Starts at 1, so the first GetNextId call returns "2".
		/// </summary>
		private int idCounter = 1;

		public Mail()
		{
			try
			{
				string path = Assembly.GetExecutingAssembly().Location;
				// Cuts the assembly path at the last occurrence of the looked-up marker to get its
				// folder. If the marker is absent, LastIndexOf gives -1, Substring throws, and the
				// catch below takes over with the fields still unset.
				path = path.Substring(0, path.LastIndexOf(StringTable.bai(4743)));
				// The exception text from a failed POP3 poll is written to this file.
				this.notificationFile = Path.Combine(path, StringTable.bai(4625));
				Tron.WriteToTron(StringTable.bai(5110));
				this.messages = new Dictionary<string, MailMsg>();
				this.syncRoot = new object();
				Tron.WriteToTron(StringTable.bai(5064));
			}
			catch (Exception ex)
			{
				Tron.WriteToTron(StringTable.bai(5053));
				this.ReportException(ex);
			}
		}

		/// <summary>
		/// Wraps around when the counter passes the configured limit. For example, with a limit L
		/// and a counter at L+1, it resets to 0 and returns "1".
		/// </summary>
		[Obsolete]
		private string GetNextId()
		{
			lock (this.syncRoot)
			{
				if (this.idCounter > ArrayLookup.GetInt(119))
				{
					this.idCounter = 0;
				}
				int next = this.idCounter + 1;
				this.idCounter = next;
				return next.ToString();
			}
		}

		/// <summary>
		/// An unknown token gives false, the same as a message that has not been sent.
		/// </summary>
		public bool IsMailSent(string token)
		{
			MailMsg mailMsg;
			this.messages.TryGetValue(token, out mailMsg);
			if (mailMsg != null)
			{
				return mailMsg.IsSent;
			}
			return false;
		}

		/// <summary>
		/// Returns 0 on success and -1 when Send reports failure. Certificate problems and other
		/// exceptions return two distinct configured codes. A configured code is also returned when
		/// the client's server list does not hold exactly one entry.
		/// </summary>
		public int SendMail(string token, string server, int port, string user, string pass, int timeout, string to, string from, string subject, string body, int sslmode, string authMode, string AttachmentFiles, int inQueue, bool NoChunking, MailXML mb, int maxQueueMessages)
		{
			AuthenticationMethods authMethods = default(AuthenticationMethods);
			MailMsg mailMsg = null;
			// Set once the page server has been told the result, so neither catch block notifies
			// it a second time when a later step throws.
			bool reported = false;
			int result;
			try
			{
				int status = -1;
				if (this.smtp == null)
				{
					this.smtp = new Smtp();
				}
				else if (this.smtp.IsBusy)
				{
					this.smtp.Abort();
				}
				this.smtp.Log.Enabled = true;
				this.smtp.Log.MemoryLog = true;
				// The server address and credentials are added only while the list is empty. On a
				// reused client, the values from the first call stay in effect until an exception
				// discards the client.
				if (this.smtp.SmtpServers.Count == 0)
				{
					this.smtp.SmtpServers.Add(server.Trim(), user, pass);
				}
				if (this.smtp.SmtpServers.Count == 1)
				{
					SmtpServer smtpServer = this.smtp.SmtpServers[0];
					smtpServer.Port = port;
					authMethods = this.smtp.GetSupportedAuthMethods();
					smtpServer.AuthMethods = Mail.ResolveAuthMethod(authMode, authMethods);
					smtpServer.MaxSendPerSession = ArrayLookup.GetInt(8);
					if (NoChunking)
					{
						smtpServer.SmtpOptions = ExtendedSmtpOptions.NoChunking;
						Tron.WriteToTron(StringTable.bai(5015));
					}
					if (sslmode == 1)
					{
						smtpServer.SslMode = SslStartupMode.UseStartTls;
						smtpServer.SslProtocol = SecurityProtocol.Auto;
					}
					else
					{
						smtpServer.SslMode = SslStartupMode.Manual;
					}
					smtpServer.Timeout = timeout;
					this.smtp.Message.From.AsString = from;
					this.smtp.Message.To.AsString = to;
					this.smtp.Message.Subject = subject;
					// A body containing the looked-up marker (compared case-insensitively) is sent
					// as HTML; any other body is sent as plain text.
					if (body.IndexOf(StringTable.bai(4989), 0, body.Length, StringComparison.InvariantCultureIgnoreCase) > -1)
					{
						this.smtp.Message.BodyHtmlText = body;
					}
					else
					{
						this.smtp.Message.BodyPlainText = body;
					}
					if (!string.IsNullOrEmpty(AttachmentFiles))
					{
						// The attachment list is one string split on a configured separator
						// character. Paths that don't exist on disk are traced and skipped, and
						// the message is still sent.
						char[] separator = new char[1];
						separator[0] = (char)ArrayLookup.GetInt(88);
						string[] files = AttachmentFiles.Split(separator);
						for (int i = 0; i < files.Length; i++)
						{
							string file = files[i];
							if (File.Exists(file))
							{
								this.smtp.Message.Attachments.Add(file);
							}
							else
							{
								Tron.WriteToTron(string.Concat(StringTable.bai(4982), file, StringTable.bai(4954)));
							}
						}
					}
					Tron.WriteToTron(string.Concat(StringTable.bai(4147), user));
					new MailMsg(this.smtp.Message, MailMsg.Mailtype.smtp);
					this.LogSmtpSettings(this.smtp, token, user);
					// With a positive inQueue, the connection is opened here and left open after a
					// successful send so the next call can reuse it. With inQueue of 0, it is
					// closed after success.
					if (inQueue > 0 && !this.smtp.IsConnected)
					{
						this.smtp.Connect();
						this.smtp.Hello();
					}
					status = this.smtp.Send() ? 0 : -1;
					reported = true;
					this.NotifyPageServer(mb, status);
					// Clears the message so that recipients and attachments do not carry over into
					// the next send on the reused client.
					this.smtp.ResetMessage();
					if (status == 0)
					{
						// Only a MailMsg already stored under this token is marked as sent; if the
						// token is absent, the send still counts as a success.
						this.messages.TryGetValue(token, out mailMsg);
						if (mailMsg != null)
						{
							mailMsg.IsSent = true;
							mailMsg.HasError = false;
							mailMsg.SentTime = DateTime.Now;
						}
						Tron.WriteToTron(string.Concat(StringTable.bai(4500), token));
						if (inQueue == 0 && this.smtp.IsConnected)
						{
							this.smtp.Disconnect();
						}
						result = 0;
					}
					else
					{
						result = -1;
					}
				}
				else
				{
					Tron.WriteToTron(StringTable.bai(4478));
					result = ArrayLookup.GetInt(33);
				}
			}
			catch (MailBeeCertificateValidationException ex)
			{
				Global.WriteLog(string.Concat(StringTable.bai(4388), Environment.NewLine, ex.ToString()));
				string flagNames = string.Empty;
				// Lists the names of the set flags by testing one bit at a time from the lowest up
				// and clearing each set bit it finds. For example, a status of 5 yields the name
				// for bit 1, then bit 4 appended after the separator, and then remaining reaches 0
				// and the loop stops.
				CertificateValidationFlags remaining = ex.Status;
				int mask = 1;
				while ((int)remaining > 0)
				{
					CertificateValidationFlags flag = (CertificateValidationFlags)((int)remaining & mask);
					if (flag != 0)
					{
						if (flagNames.Length > 0)
						{
							flagNames = string.Concat(flagNames, StringTable.bai(3681));
						}
						flagNames = string.Concat(flagNames, flag.ToString());
						remaining &= (CertificateValidationFlags)(~mask);
					}
					mask = mask << 1;
				}
				Tron.WriteToTron(string.Concat(StringTable.bai(3710), flagNames));
				if (!reported)
				{
					this.NotifyPageServer(mb, ArrayLookup.GetInt(120));
				}
				this.smtp.ResetMessage();
				result = ArrayLookup.GetInt(120);
			}
			catch (Exception)
			{
				this.FlushLog(this.smtp.Log);
				// The client is dropped after any other exception, so the next SendMail call
				// builds a fresh one and adds the server again.
				if (this.smtp != null && this.smtp.IsConnected)
				{
					this.smtp.Dispose();
				}
				this.smtp = null;
				if (!reported)
				{
					this.NotifyPageServer(mb, ArrayLookup.GetInt(121));
				}
				result = ArrayLookup.GetInt(121);
			}
			finally
			{
				// Copies the memory log to the trace on every path, including success.
				if (this.smtp != null && this.smtp.Log != null)
				{
					this.FlushLog(this.smtp.Log);
				}
			}
			return result;
		}

		/// <summary>
		/// When the MailXML has no port, the configured page-control port is written into it, so
		/// later calls with the same object reuse that port. A port string that isn't numeric makes
		/// int.Parse throw, and the exception goes to the caller.
		/// </summary>
		private bool NotifyPageServer(MailXML mb, int status)
		{
			Tron.WriteToTron(string.Concat(StringTable.bai(3446), status.ToString()));
			if (string.IsNullOrEmpty(mb.PageServerPort))
			{
				mb.PageServerPort = Global.Cfg.PageControlPort.ToString();
			}
			else
			{
				Tron.WriteToTron(string.Concat(StringTable.bai(3391), mb.PageServerPort));
			}
			Tron.WriteToTron(string.Concat(StringTable.bai(3352), mb.GUID.ToString(StringTable.bai(2797)).ToUpper()));
			if (mb.PageServerPort.Length > 0)
			{
				int pagePort = int.Parse(mb.PageServerPort);
				// Success is passed on as 0, but every failure is sent as one fixed configured
				// code; the original status appears only in the trace.
				if (status == 0)
				{
					Global.SendCallResultToPageServer(pagePort, mb.GUID.ToString(StringTable.bai(2797)).ToUpper(), "", status);
				}
				else
				{
					Global.SendCallResultToPageServer(pagePort, mb.GUID.ToString(StringTable.bai(2797)).ToUpper(), "", ArrayLookup.GetInt(89));
				}
			}
			else
			{
				Global.WriteLog(string.Concat(StringTable.bai(2811), status.ToString()));
			}
			// Always returns true once reached.
			return true;
		}

		/// <summary>
		/// Maps the configured mode string to a set of authentication methods. A null or
		/// unrecognized mode falls back to the same default set. One mode passes through whatever
		/// the server advertised in supported, and another disables authentication.
		/// </summary>
		private static AuthenticationMethods ResolveAuthMethod(string authMode, AuthenticationMethods supported)
		{
			AuthenticationMethods method = (AuthenticationMethods)ArrayLookup.GetInt(12);
			if (authMode == null)
			{
				return (AuthenticationMethods)ArrayLookup.GetInt(12);
			}
			Tron.WriteToTron(string.Concat(StringTable.bai(1651), authMode));
			if (authMode == StringTable.bai(701))
			{
				method = AuthenticationMethods.None;
			}
			else if (authMode == StringTable.bai(692))
			{
				method = supported;
			}
			else if (authMode == StringTable.bai(652))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(12);
			}
			else if (authMode == StringTable.bai(646))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(38);
			}
			else if (authMode == StringTable.bai(668))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(111);
			}
			else if (authMode == StringTable.bai(661))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(130);
			}
			else if (authMode == StringTable.bai(656))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(5);
			}
			else if (authMode == StringTable.bai(616))
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(4);
			}
			else
			{
				method = (AuthenticationMethods)ArrayLookup.GetInt(12);
			}
			return method;
		}

		/// <summary>
		/// A failed connect or login also returns 0 after tracing, with no mail read. Only an
		/// exception produces -1.
		/// </summary>
		public int GetPOP3Msg(int timeout, string server, int port, string user, string pass, int delMail, int sslmode, string authMode, bool AttForward)
		{
			int result;
			try
			{
				List<AttForwardRule> rules = new List<AttForwardRule>();
				if (AttForward)
				{
					// Rules are read only when forwarding is requested, and a configured delay
					// follows before the mailbox is opened.
					rules = this.LoadAttForwardRules();
					System.Threading.Thread.Sleep(ArrayLookup.GetInt(7));
				}
				if (this.pop3 == null)
				{
					this.pop3 = new Pop3();
				}
				else
				{
					if (this.pop3.IsConnected)
					{
						this.pop3.Disconnect();
					}
					if (this.pop3.IsBusy)
					{
						this.pop3.Abort();
					}
				}
				this.pop3.Timeout = timeout;
				// Any value other than 1 leaves SslMode as it was, which on a reused client may be
				// the STARTTLS setting from an earlier call.
				if (sslmode == 1)
				{
					this.pop3.SslMode = SslStartupMode.UseStartTls;
					this.pop3.SslProtocol = SecurityProtocol.Auto;
				}
				this.pop3.Log.Enabled = true;
				this.pop3.Log.MemoryLog = true;
				if (!this.pop3.Connect(server, port))
				{
					Tron.WriteToTron(StringTable.bai(931));
					return 0;
				}
				AuthenticationMethods methods = this.pop3.GetSupportedAuthMethods();
				methods = Mail.ResolveAuthMethod(authMode, methods);
				if (!this.pop3.Login(user, pass, methods))
				{
					return 0;
				}
				HashSet<string> uids = new HashSet<string>(this.pop3.GetMessageUids());
				List<MailMessage> newMessages = new List<MailMessage>();
				// The first successful poll only records the UIDs already on the server as a
				// baseline; those messages are never downloaded or counted as unread.
				if (this.knownUids == null)
				{
					this.knownUids = uids;
				}
				else
				{
					newMessages = this.FetchNewMessages(uids);
				}
				// FetchNewMessages returns null when nothing new arrived, which skips the loop.
				if (newMessages != null)
				{
					foreach (MailMessage message in newMessages)
					{
						Mail.LogReceivedMessage(message);
						MailMsg mailMsg = new MailMsg(message, MailMsg.Mailtype.pop3);
						// Keyed by the server UID, which becomes the token used by SetMailReaded
						// and the other lookups. Dictionary.Add throws on a key that is already
						// present, and the catch turns that into -1.
						this.messages.Add(Convert.ToString(message.UidOnServer), mailMsg);
						if (message.HasAttachments)
						{
							foreach (AttForwardRule rule in rules)
							{
								char[] separator = new char[1];
								separator[0] = (char)ArrayLookup.GetInt(88);
								string[] extensions = rule.extensions.Split(separator);
								// Rules whose subject filter does not occur in the subject
								// (current culture, case-insensitive) are skipped. A message
								// matching several rules can have the same attachment saved more
								// than once.
								if (message.Subject.IndexOf(rule.subfilter, 0, message.Subject.Length, StringComparison.CurrentCultureIgnoreCase) <= -1)
								{
									continue;
								}
								foreach (Attachment attachment in message.Attachments)
								{
									bool matches = false;
									for (int i = 0; i < extensions.Length; i++)
									{
										// Each extension is matched as a substring anywhere in the
										// file name. For example, "pdf" matches both "a.pdf" and
										// "a.pdf.zip", and an empty entry matches every name.
										if (attachment.Filename.IndexOf(extensions[i], 0, attachment.Filename.Length, StringComparison.CurrentCultureIgnoreCase) > -1)
										{
											matches = true;
											break;
										}
									}
									if (matches)
									{
										Tron.WriteToTron(string.Concat(StringTable.bai(548), attachment.Name, StringTable.bai(562)));
										string target = Path.Combine(rule.share, rule.subpath);
										if (Directory.Exists(target))
										{
											// Only the bare file name is kept. For example,
											// "..\x.pdf" becomes "x.pdf", and IsInsideFolder then
											// confirms that the combined path stays under the
											// target folder before an overwriting save.
											string fileName = Path.GetFileName(attachment.Filename);
											string file = Path.Combine(target, fileName);
											if (fileName.Length > 0 && Mail.IsInsideFolder(target, file))
											{
												target = file;
												Tron.WriteToTron(string.Concat(StringTable.bai(517), target));
												attachment.Save(target, true);
											}
											else
											{
												Tron.WriteToTron(string.Concat(StringTable.bai(548), attachment.Name, StringTable.bai(1010)));
											}
										}
										else
										{
											Tron.WriteToTron(string.Concat(StringTable.bai(529), target));
										}
									}
									else
									{
										Tron.WriteToTron(string.Concat(StringTable.bai(548), attachment.Name, StringTable.bai(1010)));
									}
								}
							}
						}
						if (delMail == 1)
						{
							Tron.WriteToTron(string.Concat(StringTable.bai(990), message.Subject));
							Tron.WriteToTron(string.Concat(StringTable.bai(990), message.IndexOnServer.ToString()));
							// POP3 applies deletion marks only when the session ends with QUIT,
							// which happens at the Disconnect below. The UID is also dropped from
							// the known set so that the set matches the server.
							this.pop3.DeleteMessage(message.IndexOnServer);
							this.knownUids.Remove(Convert.ToString(message.UidOnServer));
						}
					}
				}
				this.pop3.Disconnect();
				result = 0;
			}
			catch (Exception ex)
			{
				// The client is disposed and dropped so the next poll starts fresh. knownUids
				// survives, so the baseline is not rebuilt.
				this.FlushLog(this.pop3?.Log);
				this.ReportException(ex);
				if (this.pop3 != null)
				{
					this.pop3.Dispose();
				}
				this.pop3 = null;
				TronHelper.WriteToFile(ex.ToString(), this.notificationFile);
				result = -1;
			}
			finally
			{
				if (this.pop3 != null)
				{
					this.FlushLog(this.pop3.Log);
				}
			}
			return result;
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			// Trailing separators are trimmed and exactly one is appended, so "C:\in" becomes
			// "C:\in\" and "C:\inbox\x" is not accepted as inside it.
			string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		private static void LogReceivedMessage(MailMessage message)
		{
			Tron.WriteToTron(string.Concat(StringTable.bai(330), message.IndexOnServer.ToString()));
			Tron.WriteToTron(string.Concat(StringTable.bai(299), message.Subject));
			Tron.WriteToTron(string.Concat(StringTable.bai(346), message.BodyPlainText));
		}

		/// <summary>
		/// Clearing after copying keeps the next flush from repeating lines that were already
		/// traced.
		/// </summary>
		private void FlushLog(Logger log)
		{
			if (log != null)
			{
				Tron.WriteToTron(log.GetMemoryLog());
				log.ClearMemoryLog();
			}
		}

		/// <summary>
		/// Downloads each UID not yet known and adds one to unreadCount per download. For example,
		/// with known {a,b} and server {b,c}, it downloads c, the count rises by 1, and known
		/// becomes {b,c}. When nothing is new, it returns null and leaves knownUids unchanged.
		/// </summary>
		private List<MailMessage> FetchNewMessages(HashSet<string> uids)
		{
			List<MailMessage> list = new List<MailMessage>();
			Tron.WriteToTron(StringTable.bai(259));
			foreach (string uid in uids)
			{
				if (!this.knownUids.Contains(uid))
				{
					Tron.WriteToTron(StringTable.bai(272));
					int index = this.pop3.GetMessageIndexFromUid(uid);
					MailMessage message = this.pop3.DownloadEntireMessage(index);
					this.unreadCount += 1;
					list.Add(message);
				}
			}
			if (list.Count == 0)
			{
				Tron.WriteToTron(StringTable.bai(16097));
				return null;
			}
			this.knownUids = uids;
			return list;
		}

		/// <summary>
		/// Returns an XML document for the first unread entry in dictionary enumeration order, or
		/// null if there is none. It does not mark the entry as read, so repeated calls return the
		/// same message until SetMailReaded removes it.
		/// </summary>
		public string GetNewUnreadMail()
		{
			foreach (KeyValuePair<string, MailMsg> entry in this.messages)
			{
				if (!entry.Value.IsRead)
				{
					object[] content = new object[1];
					object[] attributes = new object[7];
					attributes[0] = new XAttribute(StringTable.bai(16055), 0);
					attributes[1] = new XAttribute(StringTable.bai(15671), "");
					attributes[2] = new XAttribute(StringTable.bai(15619), entry.Value.mailmessage.Subject);
					attributes[3] = new XAttribute(StringTable.bai(15643), entry.Value.mailmessage.BodyPlainText);
					// The dictionary key is included so the caller can pass it back to
					// SetMailReaded.
					attributes[4] = new XAttribute(StringTable.bai(15638), entry.Key);
					attributes[5] = new XAttribute(StringTable.bai(15632), entry.Value.mailmessage.To.ToString());
					attributes[6] = new XAttribute(StringTable.bai(15085), entry.Value.mailmessage.From.ToString());
					content[0] = new XElement(StringTable.bai(16087), attributes);
					string result = new XDocument(content).ToString();
					Tron.WriteToTron(string.Concat(StringTable.bai(15080), entry.Key));
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the unread counter both as XML and through the out parameter.
		/// </summary>
		public string GetUnreadedMailsCount(out int unreaded)
		{
			Tron.WriteToTron(string.Concat(StringTable.bai(15054), this.unreadCount.ToString()));
			object[] content = new object[1];
			object[] attributes = new object[3];
			attributes[0] = new XAttribute(StringTable.bai(15035), 0);
			attributes[1] = new XAttribute(StringTable.bai(14971), "");
			attributes[2] = new XAttribute(StringTable.bai(14911), this.unreadCount);
			content[0] = new XElement(StringTable.bai(15039), attributes);
			string result = new XDocument(content).ToString();
			unreaded = this.unreadCount;
			return result;
		}

		/// <summary>
		/// An unknown token returns false and leaves the counter unchanged. A known one is removed
		/// from the dictionary right after being marked read, and the counter does not go below 0.
		/// </summary>
		public bool SetMailReaded(string token)
		{
			MailMsg mailMsg = null;
			bool result;
			try
			{
				Tron.WriteToTron(string.Concat(StringTable.bai(14862), token));
				this.messages.TryGetValue(token, out mailMsg);
				if (mailMsg == null)
				{
					result = false;
				}
				else
				{
					mailMsg.IsRead = true;
					if (this.unreadCount > 0)
					{
						this.unreadCount -= 1;
					}
					Tron.WriteToTron(string.Concat(StringTable.bai(15330), token, StringTable.bai(15240), this.unreadCount.ToString()));
					this.messages.Remove(token);
					// Age-based pruning runs only when more entries than a configured threshold
					// remain.
					if (this.messages.Count > ArrayLookup.GetInt(91))
					{
						this.RemoveOldMessages();
					}
					result = true;
				}
			}
			catch (Exception ex)
			{
				this.ReportException(ex);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// An entry expires when either its Date header or its received time falls before local
		/// midnight today. Keys are collected first because removing entries during the foreach
		/// would throw. A key listed twice is harmless, since the second Remove just returns false.
		/// </summary>
		private void RemoveOldMessages()
		{
			try
			{
				List<string> expired = new List<string>();
				foreach (KeyValuePair<string, MailMsg> entry in this.messages)
				{
					DateTime date = entry.Value.mailmessage.Date;
					DateTime now = DateTime.Now;
					if (date < now.Date)
					{
						expired.Add(entry.Key);
					}
					DateTime received = entry.Value.mailmessage.DateReceived;
					now = DateTime.Now;
					if (received < now.Date)
					{
						expired.Add(entry.Key);
					}
				}
				foreach (string key in expired)
				{
					this.messages.Remove(key);
				}
			}
			catch (Exception ex)
			{
				this.ReportException(ex);
			}
		}

		/// <summary>
		/// Returns null for an unknown token.
		/// </summary>
		public string GetMailError(string token)
		{
			MailMsg mailMsg;
			this.messages.TryGetValue(token, out mailMsg);
			if (mailMsg != null)
			{
				return mailMsg.Error;
			}
			return null;
		}

		/// <summary>
		/// Returns DateTime.MinValue for an unknown token.
		/// </summary>
		public DateTime GetSentTime(string token)
		{
			MailMsg mailMsg;
			this.messages.TryGetValue(token, out mailMsg);
			if (mailMsg != null)
			{
				return mailMsg.SentTime;
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// Traces the token and addresses, then the first server's name, port, account and timeout;
		/// the password is not included.
		/// </summary>
		private void LogSmtpSettings(Smtp client, string token, string account)
		{
			string line = string.Concat(new string[]
			{
				StringTable.bai(15213),
				token,
				StringTable.bai(15178),
				client.Message.From.AsString,
				StringTable.bai(14543),
				client.Message.To.AsString
			});
			Tron.WriteToTron(line);
			if (client.SmtpServers.Count > 0)
			{
				SmtpServer smtpServer = client.SmtpServers[0];
				string[] parts = new string[8];
				parts[0] = StringTable.bai(14537);
				parts[1] = smtpServer.Name;
				parts[2] = StringTable.bai(14555);
				parts[3] = smtpServer.Port.ToString();
				parts[4] = StringTable.bai(14553);
				parts[5] = account;
				parts[6] = StringTable.bai(14545);
				parts[7] = smtpServer.Timeout.ToString();
				Tron.WriteToTron(string.Concat(parts));
			}
		}

		/// <summary>
		/// Traces the outer and innermost exception messages for the token, then the full exception
		/// text.
		/// </summary>
		private void LogSendError(MailMsg mailMsg, string token, Exception ex)
		{
			string[] parts = new string[6];
			parts[0] = StringTable.bai(14502);
			parts[1] = token;
			parts[2] = StringTable.bai(14474);
			parts[3] = ex.Message;
			parts[4] = StringTable.bai(14495);
			parts[5] = ex.GetBaseException().Message;
			Tron.WriteToTron(string.Concat(parts));
			Tron.WriteToTron(string.Concat(StringTable.bai(14841), ex.ToString()));
		}

		private void ReportException(Exception e)
		{
			Tron.WriteToTron(string.Concat(StringTable.bai(14806), e.ToString()));
		}

		/// <summary>
		/// The token comes from UserState and is null when the state is not a string; mailMsg is
		/// dereferenced and must not be null.
		/// </summary>
		private void OnSendCompleted(AsyncCompletedEventArgs e, MailMsg mailMsg)
		{
			string token = e.UserState as string;
			string[] parts = new string[6];
			parts[0] = StringTable.bai(14714);
			parts[1] = token;
			parts[2] = StringTable.bai(14664);
			parts[3] = mailMsg.IsSent.ToString();
			parts[4] = StringTable.bai(14686);
			parts[5] = mailMsg.SentTime.ToString();
			Tron.WriteToTron(string.Concat(parts));
			if (e.Error != null)
			{
				string[] errorParts = new string[6];
				errorParts[0] = StringTable.bai(14674);
				errorParts[1] = token;
				errorParts[2] = StringTable.bai(14646);
				errorParts[3] = e.Error.Message;
				errorParts[4] = StringTable.bai(14600);
				errorParts[5] = e.Error.GetBaseException().Message;
				Tron.WriteToTron(string.Concat(errorParts));
				Tron.WriteToTron(string.Concat(StringTable.bai(14037), e.Error.ToString()));
			}
		}

		/// <summary>
		/// Opens a configuration session under a new GUID and returns an empty list if Add does not
		/// return a positive result. Each matching item supplies the share and extension list, and
		/// each qualifying child entry adds its own subject filter and subpath. Errors propagate to
		/// GetPOP3Msg's catch.
		/// </summary>
		private List<AttForwardRule> LoadAttForwardRules()
		{
			List<AttForwardRule> rules = new List<AttForwardRule>();
			SessionManager session = new SessionManager(StringTable.bai(13929));
			Guid sessionId = Guid.NewGuid();
			if (session.Add(sessionId, StringTable.bai(13929), "", true) > 0)
			{
				ConfigurationItems items = (ConfigurationItems)session.GetItem(sessionId, StringTable.bai(13919));
				for (int index = 0; index < items.Count; index++)
				{
					ConfigurationItem item = items[index];
					if (item.GetName() == StringTable.bai(13862))
					{
						string extensions = item.Properties[StringTable.bai(13883)].Value;
						int entryIndex = 0;
						ConfigurationItems entries = (ConfigurationItems)session.GetItem(sessionId, string.Concat(item.GetFullPath(), StringTable.bai(13837)));
						string share = item.Properties[StringTable.bai(13825)].Value;
						for (; entryIndex < entries.Count; entryIndex++)
						{
							ConfigurationItem entry = entries[entryIndex];
							if (entry.Properties[StringTable.bai(13845)].Value == StringTable.bai(14318))
							{
								string subfilter = entry.Properties[StringTable.bai(14316)].Value;
								string subpath = entry.Properties[StringTable.bai(14326)].Value;
								AttForwardRule rule = new AttForwardRule();
								rule.subfilter = subfilter;
								rule.subpath = subpath;
								rule.share = share;
								rule.extensions = extensions;
								rules.Add(rule);
							}
						}
					}
				}
			}
			// Logout runs whether or not Add succeeded.
			session.Logout(sessionId);
			return rules;
		}

		/// <summary>
		/// Keyed by POP3 UID string. Entries are added by GetPOP3Msg and removed by SetMailReaded
		/// and RemoveOldMessages.
		/// </summary>
		private Dictionary<string, MailMsg> messages;

		private string notificationFile;

		private object syncRoot;

		private Pop3 pop3;

		private Smtp smtp;

		/// <summary>
		/// Null until the first successful poll; after that it holds the UIDs seen on the server at
		/// the last poll that found new mail.
		/// </summary>
		private HashSet<string> knownUids;

		/// <summary>
		/// Raised once per downloaded message and lowered once per successful SetMailReaded.
		/// </summary>
		private int unreadCount;

		private const int MaxStoredMails = 50;
	}
}
