namespace MailTools
{
	/// <summary>
	/// One attachment-forward rule read from the configuration: attachments whose subject matches
	/// subfilter and whose extension is listed go to subpath on share.
	/// </summary>
	public class AttForwardRule
	{
		public string subfilter;
		public string subpath;
		public string share;
		public string extensions;
	}
}
