/*
 * Stores the add-in's settings in the current user's registry hive. They form a chain of
 * properties, and each one opens or creates the next subkey on every access: Software, the add-in
 * key, "users", a "usr:" key for the current username, then a "doc:" key for the current document
 * id. The server host and last username sit on the add-in key, the API key and its id on the user
 * key, and the published map id and URL on the document key. So CurrentUsername, and for map
 * values a document id, must be available before per-user or per-document values can be read or
 * written. Registry getters catch failures and fall back to null, -1 or the default host. Setters
 * other than LastUsername let exceptions through.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using ESRI.ArcGIS.Framework;
using System.Windows.Forms;
using PublishToVelvoNixAddIn;

namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// Registry storage under HKCU\Software\VelvoNix\ArcMap Publish, with per-user keys
    /// "usr:&lt;name&gt;" and per-document keys "doc:&lt;id&gt;" below them.
    /// </summary>
    public static class Persistence
    {
        /// <summary>
        /// Empty until set, and while it is empty every per-user and per-document lookup yields
        /// null.
        /// </summary>
        private static string currentUsername = "";

        /// <summary>
        ///     public setter that replaces any backslashes with the '_' character
        /// </summary>
        public static string CurrentUsername
        {
	        get
	        {
	        	return currentUsername;
	        }
            // Null and empty values pass through unchanged. Otherwise each backslash becomes '_',
            // because the registry treats a backslash in a subkey name as a path separator; "A\B"
            // is stored as "A_B".
            set
            {
                if (string.IsNullOrEmpty(value))
                    currentUsername = value;
                else
		            currentUsername = value.Replace('\\', '_');
            }
        }

        /// <summary>
        /// Opens or creates "doc:&lt;id&gt;" under the user key. It returns null when there is no
        /// username, no document id or a registry error, since every one of these ends in the
        /// catch.
        /// </summary>
        private static RegistryKey currentDocumentRegKey
        {
	        get
	        {
	        	try
	        	{
	        		var key = string.Format("doc:{0}", ArcMapApplication.DocumentId.Value.ToString());
		            return currentUserRegKey.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
	        	}
	        	catch (Exception)
	        	{
	        		return null;
	        	}
	        }
        }
        
        private static RegistryKey currentUserRegKey
        {
	        get
	        {
		        return userKey(CurrentUsername);
	        }
        }

        /// <summary>
        /// Returns null for an empty name. Otherwise it opens or creates "usr:&lt;name&gt;" under
        /// "users", and gives null on any registry error.
        /// </summary>
        private static RegistryKey userKey(string username)
        {
        	try
        	{
        		if (string.IsNullOrEmpty(username))
					return null;
				
				var key = string.Format("usr:{0}", username);
	            return perUserSettings.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
        	}
        	catch (Exception)
        	{
        		return null;
        	}
        }

        /// <summary>
        /// The "users" key that holds one subkey per username, created on demand. It is null when
        /// the parent key cannot be opened.
        /// </summary>
        private static RegistryKey perUserSettings
        {
	        get
	        {
	        	try
	        	{
		        	return arcMapPublishRegKey.CreateSubKey("users", RegistryKeyPermissionCheck.ReadWriteSubTree);
	        	}
	        	catch (Exception)
	        	{
	        		return null;
	        	}
	        }
        }
        
        /// <summary>
        ///     removes user sub-keys which contain no key-value pairs
        ///     such as the default empty '(Default)' reg key of an unknown user
        /// </summary>
        public static void ClearEmptyUserKeys()
        {
        	try
        	{
				// A user key counts as empty when it has no values and none of its subkeys has
				// values; a user key whose only child is a doc key with no entries is deleted
				// together with that child. ToList collects every name before the first delete,
				// and any exception silently ends the sweep.
				perUserSettings.GetSubKeyNames().Where(name =>
	        	{
	        		var userRegKey = perUserSettings.OpenSubKey(name);
	        		var isEmpty = userRegKey.ValueCount == 0 && (userRegKey.SubKeyCount == 0 || userRegKey.GetSubKeyNames().All(subkeyName =>
	        		{
	        			var s = userRegKey.OpenSubKey(subkeyName);
						var b = s.ValueCount == 0;
						s.Close();
						return b;
	        		}));
					userRegKey.Close();
					
					return isEmpty;
	        	}).ToList().ForEach(name =>
	        	{
	        		perUserSettings.DeleteSubKeyTree(name);
	        	});
        	}
        	catch (Exception)
        	{}
        }

        public static string CurrentUserApiKey
        {
            get
            {
            	try
            	{
            		// Null when no user is set, the user key cannot be opened or the value is
            		// missing.
            		return currentUserRegKey.GetValue("ApiKey") as string;
            	}
            	catch (Exception)
            	{
            		return null;
            	}
            }
            set
            {
            	try
            	{
					// Null is stored as an empty string, and nothing is written when there is no
					// user key.
					if (value == null)
						value = "";
					
					if (currentUserRegKey != null)
						currentUserRegKey.SetValue("ApiKey", value);
            	}
            	catch (Exception)
            	{
            		throw;
            	}
            }
        }

        public static string CurrentUserServer
        {
        	get
        	{
        		try
            	{
        			// A missing, empty or unreadable value falls back to the default host. BaseUrl
        			// and EditorUrl read this property on every request.
        			var server = arcMapPublishRegKey.GetValue("Server") as string;
        			
        			if (server == null || server == "")
						server = "api.velvonix.com";
				
					return server;
            	}
            	catch (Exception)
            	{
            		return "api.velvonix.com";
            	}
        	}
        	set
        	{
            	try
            	{
					if (value == null)
						value = "api.velvonix.com";
					
					if (arcMapPublishRegKey != null)
						arcMapPublishRegKey.SetValue("Server", value);
            	}
            	catch (Exception)
            	{
            		throw;
            	}
        	}
        }
        
        /// <summary>
        /// Sits on the user key next to the API key, with the same null and empty handling.
        /// </summary>
        public static string CurrentUserApiKeyId
        {
            get
            {
            	try
            	{
            		return currentUserRegKey.GetValue("ApiKeyId") as string;
            	}
            	catch (Exception)
            	{
            		return null;
            	}
            }
            set
            {
            	try
            	{
					if (value == null)
						value = "";
					
					if (currentUserRegKey != null)
						currentUserRegKey.SetValue("ApiKeyId", value);
            	}
            	catch (Exception)
            	{
            		throw;
            	}
            }
        }

        /// <summary>
        ///     published map id for the current username and current document
        ///     in the Published Map ID entry
        /// </summary>
        public static int PublishedMapId
        {
            get
            {
            	try
            	{
            		// A missing value gives -1. A missing document key or a non-int value ends in
            		// the catch and also gives -1.
            		return (int)currentDocumentRegKey.GetValue("Published Map ID", -1);
            	}
            	catch (Exception)
            	{
            		return -1;
            	}
            }
            set
            {
            	try
            	{
            		// Needs a current username and document; without them the write throws and the
            		// exception is passed on.
            		currentDocumentRegKey.SetValue("Published Map ID", value);
            	}
            	catch (Exception)
            	{
            		throw;
            	}
            }
        }
        
        public static string PublishedMapUrl
        {
            get
            {
            	try
            	{
					// Null when the value is unset, the document key is missing or the stored
					// value is not a string.
					return (string)currentDocumentRegKey.GetValue("Published Map URL", null);
            	}
            	catch (Exception)
            	{
            		return null;
            	}
            }
            set
            {
            	try
            	{
            		currentDocumentRegKey.SetValue("Published Map URL", value);
            	}
            	catch (Exception)
            	{
            		throw;
            	}
            }
        }

        /// <summary>
        /// Stored on the add-in key, outside any user key. The setter writes null as an empty
        /// string and ignores write failures.
        /// </summary>
        public static string LastUsername
        {
            get
            {
                try
                {
                    return arcMapPublishRegKey.GetValue("lastUser") as string;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    if (value == null)
                        value = "";
                    arcMapPublishRegKey.SetValue("lastUser", value);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each level of the chain is reopened with CreateSubKey on every access and yields null on
        /// failure. The next level turns that null into a caught exception and returns its own
        /// null.
        /// </summary>
        private static RegistryKey arcMapPublishRegKey
        {
	        get
	        {
	        	try
				{
		            return velvonixRegKey.CreateSubKey("ArcMap Publish", RegistryKeyPermissionCheck.ReadWriteSubTree);
	        	}
	        	catch (Exception)
	        	{
	        		return null;
	        	}
	        }
        }

        private static RegistryKey velvonixRegKey
        {
	        get
	        {
	        	try
	        	{
		            return currentUser_Software.CreateSubKey("VelvoNix", RegistryKeyPermissionCheck.ReadWriteSubTree);
	            }
	            catch (Exception)
	            {
	            	return null;
	            }
	        }
        }
        
        private static RegistryKey currentUser_Software
        {
	        get
	        {
	        	try
	        	{
	            	return Registry.CurrentUser.CreateSubKey("Software", RegistryKeyPermissionCheck.ReadWriteSubTree);
	            }
	            catch (Exception)
	            {
	            	return null;
	            }
	        }
        }
    }
}
