using CfgManagerLib;
using System;
using Alarm;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace Helper
{
    public partial class SessionManager
    {
        private Dictionary<Guid, CfgSession> _sessions;

        private const int CountOfRequests = 1;
        /// <summary>
        /// 60 * 60000 ms = 3,600,000 ms, one hour.
        /// </summary>
        private const int CacheTimer = 60 * 60000;

        private System.Timers.Timer _timer;

        private string ConnectionString = "";
        public SessionManager(string loginname)
        {
            // Constructor failures are logged and swallowed, so the manager still exists but
            // ConnectionString may stay empty.
            try
            {
                _sessions = new Dictionary<Guid, CfgSession>();
                // The interval is ArrayLookup.GetDouble(9) milliseconds.
                _timer = new System.Timers.Timer(ArrayLookup.GetDouble(9));
                _timer.Elapsed += OnEvent;
                CfgManagerLib.ConfigurationViewClass cv = new CfgManagerLib.ConfigurationViewClass();
                // The connection string is read only when the login with Strs.dmPw succeeds.
                // Otherwise it stays empty until GetConnectionString fetches it.
                if (cv.ValidateUser(loginname, Strs.dmPw) > 0)
                    ConnectionString =  ProviderDispatcher.RES.GetConnectionString(cv);
            }
            catch (Exception ex)
            {
                Global.LogException(ex, Strs.dmViewCtrl);
            }
        }

        private void OnEvent(object sender, EventArgs e)
        {
        }

        public string GetConnectionString()
        {
            // While the string is empty or whitespace, every call fetches it again on a new view
            // that has not called ValidateUser.
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                CfgManagerLib.ConfigurationViewClass cv = new CfgManagerLib.ConfigurationViewClass();
                if(cv != null)
                    ConnectionString =  ProviderDispatcher.RES.GetConnectionString(cv);
            }
            return ConnectionString;
        }

        /// <summary>
        /// Gibt an wieviele Sitzungen derzeit offen sind.
        /// </summary>
        /// <returns>Anzahl der Sitzungen</returns>
        public int GetUserSessionCount()
        {
            return _sessions.Count;
        }

        public bool IsPresent(string uuid)
        {
            // Throws when uuid is null or not a valid Guid string, rather than returning false.
            return _sessions.ContainsKey(new Guid(uuid));
        }

        public bool IsPresent(Guid uuid)
        {
            return _sessions.ContainsKey(uuid);
        }

        /// <summary>
        /// setzt den Pfad des angemeldeten Anwenders auf den Pfad des Soll-Pfades von target heran.
        /// übermittelter Pfad muss der Ist-Pfad sein.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Ist-Pfad auf ein Element</param>
        public bool SetSelectedItem(Guid uuid, string target)
        {
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);
            try
            { 

                if (s != null)
                {
                    // Only Strs.y is looked up by ID here, whereas GetItem uses Strs.cpt. Any
                    // exception, including one from an unresolvable path, yields false.
                    if (Strs.y.Equals(target))
                    {
                        return s.SetSelection(GetItemByID(uuid, target));
                    }
                    else
                    {
                        return s.SetSelection(s.View.GetItemFromPath(target));
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// veranlasst den Datenmanager sein Datenelement auf die der angegebenen
        /// Guid der Sitzung nachzuführen UND diese vom Datenmanager bestätigen zu lassen.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Datenelement</param>
        /// <param name="art">Art der Änderung</param>
        /// <returns>true wenn erfolgreich, false wenn fehlgeschlagen.</returns>
        public bool SetSelectedItem(Guid uuid, ref ConfigurationItem target, EChange art)
        {
            // This requires an existing session; an unknown uuid throws NullReferenceException. It
            // always returns true, and target is taken by ref but never reassigned.
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);
            s.SetSelection(target, art);
            return true;
        }



        /// <summary>
        /// Liefert die ItemID des Datenelements dass der Datenmanager als selektiert hat.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <returns>Id des Elements</returns>
        public string GetSelectedItemID(Guid uuid)
        {
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);
            // Returns null when the session or its selection is missing.
            return s?.SelectedItem?.GetID();
        }



        /// <summary>
        /// Gibt den fulname zur derzeitigen Selektion.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <returns>Voller Name</returns>
        public string GetSelectedItemFullName(Guid uuid)
        {
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);
            return s?.SelectedItem?.FullPath();
        }


        /// <summary>
        /// Liefert zurück ob das Items, gesucht nach item, aktiv oder nicht aktiv geschaltet ist.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="item">Ist-Pfad auf ein Element</param>
        /// <returns>true wenn aktiv, false wenn nicht aktiv.</returns>
        public bool IsItemActive(Guid uuid, string item)
        {
            // A missing item yields null, which differs from Strs.Active, so missing and inactive
            // items both return false.
            if(GetItem(uuid, item)?.Properties[Strs.ActiveState].Value != Strs.Active)
            {
                return false;
            }
            return true;
        }




        /// <summary>
        /// bestimmt ob das aktuell selektierte Datenelement ein Gruppenelement ist.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <returns>1 wenn es eine Gruppe ist, 0 wenn nicht, -1 wenn kein Element selektiert ist.</returns>
        public int IsGroup(Guid uuid)
        {
            // GetSelectedItem may rebuild the view, and errors from that recovery propagate.
            ConfigurationItem item = GetSelectedItem(uuid);
            if (item != null)
            {
                int classType = item.GetClassType();
                // The class-type range is inclusive at both ends.
                if (classType >= ArrayLookup.GetInt(117) && classType <= ArrayLookup.GetInt(118))
                    return 1;
                return 0;
            }
            return -1;
        }






        /// <summary>
        /// erstellt ein neues Item am aktuell selektierten Element, oder am Item, gesucht mit dem Soll-Pfad in position.
        /// die exakte Beschreibung lautet:
        /// "AddNewItem: is used to add a new item to a ConfigurationItems collection. This function takes two 
        /// arguments: an Item Number and an ID. The Class Type should not be given since this method dynamically 
        /// discovers the ClassType (one level below) based upon the ItemNumber given. 
        /// Item Number is a unique positive integer defined in the ScriptTypes for each ClassType. ID can be any string value. 
        /// The return value from this function is a ConfigurationItem object. 
        /// In combination with the AttributeProperties.CreateAttributeProperties method the AddNewItem function can be 
        /// used to create a new device in the currently selected device group. 
        /// If the application currently has an item selected then the AddNewItem function will try to add the 
        /// device to the currently selected item. If there is no currently selected item or the currently 
        /// selected item is not a group, then the function will return a NULL pointer. In this case the 
        /// ConfigMgr will create an internal error and recover to the current state. "
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="dict">Argumentliste</param>
        /// <param name="position">Soll-Pfad auf ein Element</param>
        /// <returns>die ID des neuen Items.</returns>
        public string AddNewItem(Guid uuid, Dictionary<string, string> dict, string position)
        {
            // This requires an existing session, because s is dereferenced without a null check.
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);

            ConfigurationItem currentItem;
            if (string.IsNullOrWhiteSpace(position))
            {
                currentItem = s.SelectedItem;
            }
            else
            {
                currentItem = GetItem(uuid, position);
            }
            s.SetSelection(currentItem, EChange.wsChangeMembers);
            
            string whatentw;
            dict.TryGetValue(Strs.cmcmd, out whatentw);

            string whatclstype;
            dict.TryGetValue(Strs.btyli, out whatclstype);

            // Missing dictionary keys give null, which concatenates as empty text.
            string cmd = whatentw + Strs.gni + whatclstype;
            if (string.IsNullOrWhiteSpace(cmd))
                return Strs.IncompleteArgumentExceptionText;

            // The combined text must split on tab into exactly two parts: an integer item number
            // and an ID, which is trimmed. For example, "5" and " P1 " give item number 5 and ID
            // "P1".
            string[] parts = cmd.Split('\t');
            if (parts.Length != 2)
                return Strs.IncompleteArgumentExceptionText;
            // parent is read back from the session after currentItem was selected, and the new
            // item is created under it.
            var parent = s.SelectedItem;
            int itemNumber;
            if (!int.TryParse(parts[0], out itemNumber))
                return Strs.IncompleteArgumentExceptionText;
            string newItemId = parts[1].Trim();

            if (currentItem == null || string.IsNullOrWhiteSpace(newItemId) || currentItem.GetItemProperty(EItemProperty.wicpWritable) == 0)
                return Strs.IncompleteArgumentExceptionText;
            // The selection is cleared before CreateItem, and the new item is then selected with
            // wsChangeNames.
            s.SetSelection(null);
            ConfigurationItem toReturn = parent.CreateItem(itemNumber, newItemId);
            if (toReturn == null)
                return Strs.IncompleteArgumentExceptionText;
            s.SetSelection(toReturn, EChange.wsChangeNames);
            return toReturn.GetID();
        }

        /// <summary>
        /// ändert die Werte des aktuell zur das selektierten Item oder das, gesucht mit dem Soll-Pfad in targetItem.
        /// die exakte Beschreibung lautet:
        /// "EditItem: Since the ConfigurationItem C++ object does not guarantee thread safe editing of the 
        /// ConfigurationItem’s attributes then these functions have been wrapped with a transaction object 
        /// that is managed by the ConfigMgr on your behalf. To edit a ConfigurationItem you must select it, 
        /// then make your changes, and lastly call EditItem. If the operation is successful then the new values 
        /// will be stored, otherwise the changes will be discarded and the edit start state will be recovered."
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="dict">Argumentliste</param>
        /// <returns>die ItemID des Datenelements, dass editiert worden ist.</returns>
        public string EditItem(Guid uuid, Dictionary<string, string> dict)
        {
            return EditItem(uuid, dict, null);
        }

        /// <summary>
        /// ändert die Werte des aktuell zur das selektierten Item oder das, gesucht mit dem Soll-Pfad in targetItem.
        /// die exakte Beschreibung lautet:
        /// "EditItem: Since the ConfigurationItem C++ object does not guarantee thread safe editing of the 
        /// ConfigurationItem’s attributes then these functions have been wrapped with a transaction object 
        /// that is managed by the ConfigMgr on your behalf. To edit a ConfigurationItem you must select it, 
        /// then make your changes, and lastly call EditItem. If the operation is successful then the new values 
        /// will be stored, otherwise the changes will be discarded and the edit start state will be recovered."
        /// </summary>
        public string EditItem(Guid uuid, Dictionary<string, string> dict, string targetItem)
        {
            CfgSession session;
            try
            {
                _sessions.TryGetValue(uuid, out session);
                ConfigurationItem current;
                if (string.IsNullOrWhiteSpace(targetItem))
                    current = session.GetItemFromCache(session.SelectedItem.FullPath());
                else
                    current = GetItem(uuid, targetItem);
                session.SetSelection(current, EChange.wsChangeMembers);
                for (int i = 0; i < current.Properties.Count; i++)
                {
                    ConfigurationItem target = current.Properties[i];

                    // Only properties named in dict whose values differ are written. Keys that
                    // match no property are ignored.
                    if (dict.ContainsKey(target.GetName()))
                    {

                        string res = "";
                        dict.TryGetValue(target.GetName(), out res);
                        if (target.Value != res)
                        {
                            // For data type 7 with a default value, blank input restores the
                            // default instead of storing the blank.
                            if ((int)target.DataType == 7)
                            {
                                if (target.DefaultValue != null)
                                {
                                    if (string.IsNullOrWhiteSpace(res))
                                    {
                                        target.Value = target.DefaultValue;
                                        continue;
                                    }
                                }

                            }
                            target.Value = res;
                        }

                    }

                }
                session.SetSelection(current, EChange.wsChangeData);
                return current.GetID();
            }
            catch (Exception ex)
            {
                Global.LogException(ex, Strs.IllegalArgumentExceptionText);
                // Errors are logged and then rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// ändert den Typ des Elements, gesucht mit dem Soll-Pfad in item.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="id">Zielklasse für das Datenelement</param>
        /// <param name="item">Soll-Pfad auf ein Element</param>
        /// <returns>Meldungstext, null wenn das Element nicht gefunden wurde.</returns>
        public string ChangeType(Guid uuid, string id, string item)
        {
            var subj = GetItem(uuid, item);
            if(subj != null)
            {
                int chosen;
                // Returns null when the item is not found. A non-integer id returns the error text
                // without changing anything.
                if (!Int32.TryParse(id, out chosen))
                    return Strs.IllegalArgumentExceptionText;
                subj.Convert(chosen);
                return Strs.RenameItemOutputText;
            }
            return null;
        }



        /// <summary>
        /// benennt das derzeit selektierte Datenelement um.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="name">neuer Name</param>
        /// <returns>der volle Pfad des umbenannten Datenelements.</returns>
        public string RenameItem(Guid uuid, string name)
        {
            CfgSession cs;
            _sessions.TryGetValue(uuid, out cs);
            ConfigurationItem chosen = cs?.GetSelectedItem();
            if (chosen == null)
                return null;
            // A blank name leaves the value unchanged, but the selection is still set again with
            // wsChangeData.
            if((!string.IsNullOrWhiteSpace(name))  )
            {
                chosen.Value = name;
            }
            cs.SetSelection(chosen, EChange.wsChangeData);
            return chosen.FullPath();
        }

        /// <summary>
        /// Fügt einen Ordner am aktuellen Pfad hinzu.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="name">Name des Ordner</param>
        /// <returns>der volle Pfad des Ordners.</returns>
        public string AddFolder(Guid uuid, string name)
        {
            CfgSession cs;
            _sessions.TryGetValue(uuid, out cs);

            var selection = cs?.GetSelectedItem();
            if (selection == null)
                return null;
            // This follows the same order as AddNewItem: clear the selection, change the item,
            // then select it again with wsChangeNames.
            cs.SetSelection(null); 
            selection.SetFolderName(name);
            cs.SetSelection(selection, EChange.wsChangeNames);
            return selection.FullPath();
        }

        /// <summary>
        /// setzt die WerteDas des Items das der Soll-Pfad aus der angeforderten Vew anzeigt auf die gegebenen Werte aus dict.
        /// die exakte Beschreibung lautet:
        /// "EditItem: Since the ConfigurationItem C++ object does not guarantee thread safe editing of the 
        /// ConfigurationItem’s attributes then these functions have been wrapped with a transaction object 
        /// that is managed by the ConfigMgr on your behalf. To edit a ConfigurationItem you must select it, 
        /// then make your changes, and lastly call EditItem. If the operation is successful then the new values 
        /// will be stored, otherwise the changes will be discarded and the edit start state will be recovered."
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="dict">Argumentliste</param>
        /// <param name="target">der Soll-Pfad</param>
        /// <returns>die ItemID des Datenelements, dass editiert worden ist.</returns>
        public string SetItemValues(Guid uuid, Dictionary<string, string> dict, string target)
        {
            CfgSession s;
            _sessions.TryGetValue(uuid, out s);
            string val;
            if (s != null)
            {
                var previousItem = s.GetSelectedItem();
                ConfigurationItem subj = GetItem(uuid, target);
                if (subj == null)
                    return null;
                val = "";
                // Without a Strs.value key, val stays empty, and a differing value is overwritten
                // with the empty string.
                if (dict.ContainsKey(Strs.value))
                {
                    dict.TryGetValue(Strs.value, out val);
                }
                if (subj.Value != val)
                {
                        subj.Value = val;
                }
                // The change is submitted by selecting the parent with wsChangeAll. Afterwards the
                // previous selection is restored by path and the cache is cleared.
                s.SetSelection(subj.GetParent(), EChange.wsChangeAll);
                Thread.Sleep(10);
                // The result is ignored. That overload catches all exceptions, so a null path
                // cannot throw here.
                SetSelectedItem(uuid, previousItem?.FullPath());
                s.ClearCache();

                return subj.GetID();
            }
            return null;
        }
    }
}
