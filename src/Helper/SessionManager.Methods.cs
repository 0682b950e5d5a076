using CfgManagerLib;
using System;
using Alarm;
using System.Collections.Generic;
using System.Threading;

namespace Helper
{
    public partial class SessionManager
    {

        /// <summary>
        /// erzeugt eine Sitzung für den angemeldeten Benutzer, bzw. aktualisiert diese.
        /// </summary>
        /// <param name="guid">
        /// Guid der Sitzung
        /// </param>
        /// <param name="name">
        /// Benutzername
        /// </param>
        /// <param name="pw">
        /// Passwort
        /// </param>
        /// <param name="force">
        /// gibt an, ob auch ohne Passwort angemeldet werden kann.
        /// </param>
        /// <returns>Ergebnis der Anmeldung, 1 wenn erfolgreich.</returns>
        public int Add(Guid guid, string name, string pw, bool force)
        {
            // A forced login with an empty or whitespace password uses Strs.notsec instead.
            if( string.IsNullOrWhiteSpace(pw) && force)
            {
                pw = Strs.notsec;
            }
            // An existing session is re-validated on its current view. On failure this returns 0
            // and the stored credentials stay unchanged.
            if (IsPresent(guid))
            {
                CfgSession present = _sessions[guid];
                if (present.View.ValidateUser(name, pw) != 1)
                    return 0;
                present.UserName = name;
                present.Password = pw;
                return 1;
            }

            DateTime time = DateTime.Now;
            // The session expires ArrayLookup.GetDouble(10) minutes after creation.
            CfgSession newSession = new CfgSession(time.AddMinutes(ArrayLookup.GetDouble(10)));
            int result = newSession.View.ValidateUser(name, pw) ;

            string groups;
            // The group check runs only for non-forced logins. A forced login keeps whatever
            // ValidateUser returned.
            if (!force)
            {
                groups = newSession.View.GetMemberOf(newSession.View.UserName).ToString();
                if(!string.IsNullOrWhiteSpace(groups))
                if (pw == Strs.notsec)
                {
                    // String.Split always returns at least one element, so without force a login
                    // that uses Strs.notsec as password is refused whenever the user belongs to
                    // any group.
                    if (!groups.Split(Strs.c[0]).Length.Equals(0))
                        result = 0;
                    else
                        result = 1;
                }
            }

            // Only a successful login is stored. Otherwise the new session is dropped and
            // _sessions is unchanged.
            if (result == 1)
            {
                newSession.SetSelection(null, EChange.wsChangeAll);
                newSession.ClearCache();
                newSession.UserName = name;
                newSession.Password = pw;
                // The key is absent here because IsPresent returned false above.
                _sessions[guid] = newSession;
            }
            return result;
        }



        /// <summary>
        /// entfernt die Sitzung des angemeldeten Benutzers.
        /// </summary>
        /// <returns>true wenn erfolgreich, false wenn fehlgeschlagen.</returns>
        public bool Remove(Guid guid)
        {
            // Returns false when no session exists for guid.
            return _sessions.Remove(guid);
        }



        /// <summary>
        /// Liefert die Anzahl der Gruppen.
        /// </summary>
        /// <returns>Anzahl der Gruppen</returns>
        public int GetUserGroups()
        {
            DateTime time = DateTime.Now;
            // This uses a throwaway session logged in with Strs.cu and Strs.sn, which is never
            // added to _sessions.
            CfgSession myS= new CfgSession(time.AddMinutes(ArrayLookup.GetDouble(10)));
            myS.View.ValidateUser(Strs.cu, Strs.sn);
            string result = myS.View.GetMemberOf(myS.View.UserName).ToString();
            // Returns -1 for an empty or whitespace membership string. Otherwise it returns the
            // number of pieces, empty ones included, so two separators give 3.
            return string.IsNullOrWhiteSpace(result) ? -1 : result.Split(Strs.c[0]).Length;
        }





        /// <summary>
        /// Rückgabe der letzten Änderung in einer Sitzung
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="changeUser">User der letzten Änderung</param>
        /// <param name="changeTime">
        /// Zeit der letzten Änderung,
        /// DateTime.MinValue falls die Rückgabe fehlerhaft war.
        /// </param>
        public bool GetLastChange(Guid uuid, out string changeUser, out DateTime changeTime, out string ChangeInfo)
        {
            CfgSession cs;

            // A key stored with a null session is treated like a missing one.
            if(_sessions.TryGetValue(uuid, out cs) && cs != null)
            {
                changeUser = "";
                string t = "";
                ChangeInfo = "";
                cs.View.GetLastChange(ref changeUser, ref t, ref ChangeInfo);
                changeTime = t.ToDateTimeFromCM();
                return true;
            }

            // All out values are set on every path. The failure values are empty strings and
            // DateTime.MinValue.
            changeUser = "";
            changeTime = DateTime.MinValue;
            ChangeInfo = "";
            return false;
        }



        /// <summary>
        /// Rückgabe der aktuellen View
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <returns>aktuelle View</returns>
        public ConfigurationView GetView(Guid uuid)
        {
            CfgSession cs;
            ConfigurationView cv;
            _sessions.TryGetValue(uuid, out cs);
            if (cs == null)
            {
                // Only a session that Add has logged in has a view.
                cv = null;
            }
            else
            {
                try
                {
                    // Every call replaces the session's view with a freshly updated and
                    // re-validated one, so items fetched from an earlier call belong to a
                    // different view object.
                    cv = ReAct(cs);
                }
                catch (Exception ex)
                {
                    try { 
                        Global.LogException(ex, Strs.ProductName + Strs.errsCvC);
                        // If the rebuild fails, the stored credentials are re-validated on the
                        // current view, which is returned only on success.
                        if(cs.View.ValidateUser(cs.UserName, cs.Password) == 1)
                            cv = cs.View;
                        else
                            cv = null;
                    }
                    catch(Exception ex2)
                    {

                        Global.LogException(ex2, Strs.errsCvR);
                        // As a last resort the session gets a fresh view that has not validated
                        // any user, and that view is returned.
                        ConfigurationViewClass con = new ConfigurationViewClass();
                        cs.View = con;
                        if (con == null)
                            cv = null;
                        else cv = con;
                    }
                }
            }

            return cv;
        }

        private ConfigurationView ReAct(CfgSession cs)
        {
            // The order is: new view, Update, then ValidateUser with the stored credentials. The
            // validation result is not checked, so the view is returned either way.
            Thread.Sleep(10);
            ConfigurationViewClass updatedCView = new ConfigurationViewClass();
            if (updatedCView == null)
                return null;
            cs.View = updatedCView;
            cs.View.Update();
            Thread.Sleep(10);
            cs.View.ValidateUser(cs.UserName, cs.Password);
            return cs.View;
        }




        /// <summary>
        /// liefert ein Element aus der vom aktuellen Anwender angeforderten View
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Ist-Pfad auf ein Element</param>
        /// <returns>Datenelement</returns>
        public ConfigurationItem GetItem(Guid uuid, string target)
        {
            // target must not be null. Only the exact value Strs.cpt is looked up by ID; every
            // other target is treated as a path. The result is null when the session is unknown.
            if (target.Equals(Strs.cpt))
            {
                return GetItemByID(uuid, target);
            }
            else
            {
                return GetView(uuid)?.GetItemFromPath(target);
            }
        }



        /// <summary>
        /// folgt dem Soll-Pfad zum Ist-Pfad auf ein Element aus der vom aktuellen Anwender angeforderten View.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad auf ein Element</param>
        /// <param name="member">Login-Name</param>
        public ConfigurationItem AddMember(Guid uuid, string target, string member)
        {
            ConfigurationItem current = GetItem(uuid, target);
            if (current != null)
            {
                // This is the same sequence as EditItem: select with wsChangeMembers, change the
                // property, then select again with wsChangeData.
                SetSelectedItem(uuid, ref current, EChange.wsChangeMembers);
                // Empty entries are dropped when splitting on Strs.c[0], and the list is rejoined
                // with Strs.s. The new member is always appended last and is not checked for
                // duplicates.
                string[] members = current.Properties[Strs.MemberList].Value.Split(new[] { Strs.c[0] }, StringSplitOptions.RemoveEmptyEntries);
                string data = "";
                if (members.Length.Equals(0))
                {
                    data = member;
                }
                else
                {
                    for (int i = 0; i < members.Length; i++)
                    {
                        if (data.Length.Equals(0))
                        {
                            data = string.Concat(data, members[i]);
                        }
                        else
                        {
                            data = string.Concat(data, Strs.s, members[i]);
                        }
                    }
                    data = string.Concat(data, Strs.s, member);
                }
                current.Properties[Strs.MemberList].Value = data;
                SetSelectedItem(uuid, ref current, EChange.wsChangeData);
                return current;
            }
            return null;
        }



        /// <summary>
        ///     folgt dem Soll-Pfad zum Ist-Pfad auf ein Element aus der vom aktuellen Anwender angeforderten View.
        ///     stellt das Element inaktiv.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad auf ein Element</param>
        public ConfigurationItem DeactivateItem(Guid uuid, string target)
        {
            return ChangeItemActive(uuid, target, false);
        }

        /// <summary>
        ///     folgt dem Soll-Pfad zum Ist-Pfad auf ein Element aus der vom aktuellen Anwender angeforderten View.
        ///     stellt das Element aktiv.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad auf ein Element</param>
        public ConfigurationItem ActivateItem(Guid uuid, string target)
        {
            return ChangeItemActive(uuid, target, true);
        }

        /// <summary>
        /// folgt dem Soll-Pfad zum Ist-Pfad auf ein Element aus der vom aktuellen Anwender angeforderten View.
        /// stellt das Element wie mit newState angegeben ein.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad auf ein Element</param>
        /// <param name="newState">Soll-Zustand auf ein Element</param>
        public ConfigurationItem ChangeItemActive(Guid uuid, string target, bool newState)
        {
            ConfigurationItem current = GetItem(uuid, target);

            if (current != null)
            {
                SetSelectedItem(uuid, ref current, EChange.wsChangeMembers);
                string state = newState ? Strs.Active : Strs.InActive;
                current.Properties[Strs.ActiveState].Value = state;
                SetSelectedItem(uuid, ref current, EChange.wsChangeData);
                return current;
            }
            return null;
        }



        /// <summary>
        /// invertiert den Activeness-Zustand des Items, das mit dem Soll-Pfad target angegeben ist, aus der vom Benutzer angeforderten View.
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad</param>
        /// <returns>das neue Element.</returns>
        public ConfigurationItem ToggleItemActive(Guid uuid, string target)
        {
            // The state is read through a separate lookup before the item is fetched. An unknown
            // target reads as inactive, and the method then returns null.
            bool isActive = IsItemActive(uuid, target);
            ConfigurationItem current = GetItem(uuid, target);
            if (current != null)
            {
                SetSelectedItem(uuid, ref current, EChange.wsChangeMembers);
                if (isActive)
                {
                    current.Properties[Strs.ActiveState].Value = Strs.InActive;
                }
                else
                {
                    current.Properties[Strs.ActiveState].Value = Strs.Active;
                }
                SetSelectedItem(uuid, ref current, EChange.wsChangeData);
                return current;
            }
            return null;
        }





        /// <summary>
        /// entfernt den genannten Benutzer aus einer Gruppe
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Ist-Pfad auf ein Gruppen-Element</param>
        /// <param name="member">Benutzername</param>
        public ConfigurationItem RemoveMember(Guid uuid, string target, string member)
        {
            ConfigurationItem current = GetItem(uuid, target);
            if (current != null)
            {
                SetSelectedItem(uuid, ref current, EChange.wsChangeMembers);
                // Every exact, case-sensitive match of member is removed. When none matches, the
                // list is still rewritten without empty entries.
                string[] members = current.Properties[Strs.MemberList].Value.Split(new[] { Strs.c[0] }, StringSplitOptions.RemoveEmptyEntries);
                string data = "";
                for (int i = 0; i < members.Length; i++)
                {
                    if (members[i] != member)
                    {
                        if (data.Length.Equals(0))
                        {
                            data = string.Concat(data, members[i]);
                        }
                        else
                        {
                            data = string.Concat(data, Strs.s, members[i]);
                        }
                    }
                }
                current.Properties[Strs.MemberList].Value = data;
                SetSelectedItem(uuid, ref current, EChange.wsChangeData);
                return current;
            }
            return null;
        }



        /// <summary>
        /// Rückgabe eines vorhandenen Items aus dem Cache des Datenmanagers oder null
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Ist-Pfad auf ein Element</param>
        public ConfigurationItem GetItemFromCache(Guid uuid, string target)
        {
            string path = GetView(uuid)?.GetItemFromPath(target)?.FullPath();
            CfgSession session;
            _sessions.TryGetValue(uuid, out session);
            // path is non-null only when GetView found a session, so session is set whenever the
            // cache is queried.
            ConfigurationItem item = path == null ? null : session.GetItemFromCache(path);
            if (item == null)
                return null;
            return item;
        }




        /// <summary>
        /// Liefert ein Datenelement
        /// Der Parameter target enthält nun die ID desElements
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">die ID des Items</param>
        /// <returns>Datenelement</returns>
        public ConfigurationItem GetItemByID(Guid uuid, string target)
        {
            return GetView(uuid)?.GetItemByID(target);
        }








        /// <summary>
        /// Liefert das Datenelement dass der Datenmanager intern als selektiert hat.
        /// </summary>
        /// <param name="uuid">
        /// Guid der Sitzung
        /// </param>
        /// <returns>Datenelement</returns>
        public ConfigurationItem GetSelectedItem(Guid uuid)
        {
            ConfigurationItem target = null;
            CfgSession cfgSession;
            _sessions.TryGetValue(uuid, out cfgSession);
            if (cfgSession != null)
            {
                try
                {
                    ConfigurationItem value = cfgSession.SelectedItem;
                    // GetID checks whether the selected item is still usable. A throw here,
                    // including one from a null selection, rebuilds the view and looks the item up
                    // again by SelectedFullName.
                    value.GetID();
                    target = value;
                }
                catch (Exception ex)
                {
                    Global.LogException(ex, Strs.noit);
                    ReAct(cfgSession);
                    // Exceptions in this recovery path are not caught and reach the caller.
                    ConfigurationItem fromPath = GetItem(uuid, cfgSession.SelectedFullName);
                    fromPath.GetID();
                    target = fromPath;
                }
                return target;
            }

            return null;
        }


        /// <summary>
        /// entfernt das Datenelement aus der Datenbank
        /// </summary>
        /// <param name="uuid">Guid der Sitzung</param>
        /// <param name="target">Soll-Pfad</param>
        /// <returns>true wenn erfolgreich, false wenn nicht erfolgreich.</returns>
        public bool DelItem(Guid uuid, string target)
        {
            CfgSession cs;
            if (_sessions.TryGetValue(uuid, out cs))
            {
                ConfigurationItem chosen;
                // An empty or whitespace target deletes the currently selected item.
                if (string.IsNullOrWhiteSpace(target))
                {
                    chosen = cs.SelectedItem;
                }
                else
                {
                    if (Strs.cpt.Equals(target))
                    {
                        chosen = cs.View.GetItemByID(target);
                    }
                    else
                    {
                        chosen = cs.View.GetItemFromPath(target);
                    }
                }
                if ( chosen == null)
                {
                    return false;
                }
                // Items that are not writable are refused unless their item number equals
                // ArrayLookup.GetInt(116).
                if(chosen.GetItemProperty(EItemProperty.wicpWritable) == 0
                && chosen.GetItemNumber() != ArrayLookup.GetInt(116))
                    return false;

                ConfigurationItem toSelect = chosen.GetParent();
                // An item without a parent is refused, because the delete is issued through the
                // parent.
                if (toSelect == null)
                {
                    return false;
                }
                // The cache entry is removed before the delete and stays removed even when the
                // delete fails.
                cs.DeleteItemFromCache(chosen.FullPath());
                try
                {
                    toSelect.DeleteItem(chosen);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // Only an access-denied COM error is retried, through the parent's first
                    // child, or through the second child when the first is named Strs.uetype. Any
                    // other COM error returns false, and other exception types propagate.
                    if (e.ToString().IndexOf("Access is denied") > -1)
                    {
                        ConfigurationItem retryTarget = chosen.GetParent().Children[0];
                        if(retryTarget.GetName().Equals(Strs.uetype))
                        {
                            retryTarget = chosen.GetParent().Children[1];
                        }
                        if (retryTarget != null)
                        {
                            retryTarget.DeleteItem(chosen);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                // After a delete the parent becomes the selection, flagged as a structure change.
                cs.SetSelection(toSelect, EChange.wsChangeStructure);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Beendet die Sitzung.
        /// </summary>
        public bool Logout(Guid uuid)
        {
            CfgSession s;
            if(_sessions.TryGetValue(uuid, out s))
            {
                // The cache is cleared and the view updated before the entry is removed. Returns
                // false when no session exists for uuid.
                s.ClearCache();
                s.View.Update();
                return _sessions.Remove(uuid);
            }
            return false;
        }

        /// <summary>
        /// setzt den PageControl-Port im angegebenen Element, falls er abweicht.
        /// </summary>
        /// <param name="path">Ist-Pfad auf ein Element</param>
        /// <returns>true wenn der Wert gesetzt wurde.</returns>
        internal bool EnsurePageControlPort(string path)
        {
            DateTime time = DateTime.Now;
            // This uses its own session logged in with Strs.edit and Strs.dta, independent of any
            // user session.
            CfgSession session = new CfgSession(time.AddMinutes(ArrayLookup.GetDouble(10)));
            session.View.ValidateUser(Strs.edit, Strs.dta);
            ConfigurationItem fromPath = session.View.GetItemFromPath(path);
            // Values are compared as strings, so the port is written, and true returned, only when
            // its text differs.
            if (fromPath != null && fromPath.Value != Global.Cfg.PageControlPort.ToString())
            {
                fromPath.Value = Global.Cfg.PageControlPort.ToString();
                return true;
            }
            return false;
        }

    }
}
