/*
 * Constants whose text is exactly their own identifier, with the same case, so code can name a
 * string through the compiler instead of typing it. Renaming a constant leaves its old text
 * unchanged, so name and value would then differ.
 */
namespace Helper
{
  /// <summary>
  /// Hidden strings of the configuration helpers; each reads as its own name.
  /// </summary>
  public static class Strs
  {
    /// <summary>
    /// Comparisons with these texts are case sensitive unless the caller says otherwise.
    /// </summary>
    public const string Active = "Active";
    public const string ActiveState = "ActiveState";
    public const string IllegalArgumentExceptionText = "IllegalArgumentExceptionText";
    /// <summary>
    /// Spelled with a capital A, unlike the usual "Inactive".
    /// </summary>
    public const string InActive = "InActive";
    public const string IncompleteArgumentExceptionText = "IncompleteArgumentExceptionText";
    public const string MemberList = "MemberList";
    public const string ProductName = "ProductName";
    public const string RenameItemOutputText = "RenameItemOutputText";
    public const string ViewCtrl = "ViewCtrl";
    public const string btyli = "btyli";
    public const string c = "c";
    public const string cmcmd = "cmcmd";
    public const string cpt = "cpt";
    public const string cu = "cu";
    public const string dmPw = "dmPw";
    public const string dmViewCtrl = "dmViewCtrl";
    public const string dta = "dta";
    public const string edit = "edit";
    public const string errsCvC = "errsCvC";
    public const string errsCvR = "errsCvR";
    public const string gni = "gni";
    public const string noit = "noit";
    public const string notsec = "notsec";
    public const string s = "s";
    public const string sn = "sn";
    public const string uetype = "uetype";
    /// <summary>
    /// A constant may be named value because value is a keyword only inside property setters.
    /// </summary>
    public const string value = "value";
    public const string y = "y";
  }
}
