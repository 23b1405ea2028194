// Stand-in for the Facebook Unity SDK (namespace Facebook.Unity): sign-in and the Graph queries the game makes.
// Nothing reaches a network. It signs in as the user StandInSettings.FacebookUser and answers from the "facebook"
// section of the services data file (StandInSettings.ServicesFile, laid out in PlayFab.cs):
//   "facebook": { "users": [ { "id": "fb-1", "name": "Ann", "friends": ["fb-2", "fb-3"], "token": "..." } ],
//                 "loggedInUser": "fb-1" }
// A user missing from the file is added at login with the name "User <id>". Friendships count both ways; a friend
// id with no user entry is named "User <id>" too. Each login issues a new token, kept in the user's entry (the
// PlayFab stand-in checks tokens there). "loggedInUser" is this device's remembered login: FB.Init restores it, as
// the SDK restores a cached token, when it is StandInSettings.FacebookUser; LogOut forgets it. Pictures are
// "standin://picture/<id>". Answers come on a later frame (UnityEngine.EngineLoop.RunLater); offline (StandInSettings
// .Online false) login and Graph calls fail with an error. The in-memory state (initialised, token) starts afresh
// when StandInSettings.ServicesFile or .FacebookUser names another file or user.
using System;
using System.Collections.Generic;
using System.Linq;
using PlayFab;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result);

    public enum HttpMethod { GET }

    public interface IGraphResult
    {
        IDictionary<string, object> ResultDictionary { get; }
        string Error { get; }
    }

    public interface ILoginResult
    {
        string Error { get; }
        bool Cancelled { get; }
    }

    class FacebookResult : IGraphResult, ILoginResult
    {
        public IDictionary<string, object> ResultDictionary { get; set; }
        public string Error { get; set; }
        public bool Cancelled { get; set; }
    }

    public class AccessToken
    {
        public string UserId { get; private set; }
        public string TokenString { get; private set; }
        public IEnumerable<string> Permissions { get; private set; }
        public DateTime ExpirationTime { get; private set; }

        internal AccessToken(string userId, string token, IEnumerable<string> permissions)
        {
            UserId = userId;
            TokenString = token;
            Permissions = permissions.ToList();
            ExpirationTime = DateTime.UtcNow.AddDays(60);
        }

        public static AccessToken CurrentAccessToken
        {
            get { FB.Sync(); return FB.token; }
        }
    }

    public static class FB
    {
        static bool initialized;
        internal static AccessToken token;
        static string boundFile, boundUser;
        static readonly string[] defaultPermissions = { "public_profile", "email", "user_friends" };

        // Forgets the in-memory state when the settings name another data file or user.
        internal static void Sync()
        {
            if (boundFile == StandInSettings.ServicesFile && boundUser == StandInSettings.FacebookUser)
                return;
            boundFile = StandInSettings.ServicesFile;
            boundUser = StandInSettings.FacebookUser;
            initialized = false;
            token = null;
        }

        public static bool IsInitialized
        {
            get { Sync(); return initialized; }
        }

        public static bool IsLoggedIn
        {
            get { Sync(); return token != null; }
        }

        public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null)
        {
            Sync();
            UnityEngine.EngineLoop.RunLater(() =>
            {
                Sync();
                initialized = true;
                ServicesData data = ServicesData.Load();
                FacebookUserData user = data.Facebook.User(StandInSettings.FacebookUser);
                if (token == null && data.Facebook.LoggedInUser == StandInSettings.FacebookUser && user != null && user.Token != null)
                    token = new AccessToken(user.Id, user.Token, defaultPermissions);
                onInitComplete?.Invoke();
            });
        }

        public static void ActivateApp()
        {
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
        {
            Sync();
            var result = new FacebookResult();
            if (!initialized)
                result.Error = "FB.Init must be called before logging in";
            else if (!StandInSettings.Online)
                result.Error = "Network error: cannot reach Facebook, no internet connection";
            else
            {
                ServicesData data = ServicesData.Load();
                string id = StandInSettings.FacebookUser;
                FacebookUserData user = data.Facebook.User(id);
                if (user == null)
                {
                    user = new FacebookUserData { Id = id, Name = "User " + id };
                    data.Facebook.Users.Add(user);
                }
                user.Token = "standin-fb-" + Guid.NewGuid().ToString("N");
                data.Facebook.LoggedInUser = id;
                data.Save();
                token = new AccessToken(id, user.Token, permissions ?? defaultPermissions);
                result.ResultDictionary = new Dictionary<string, object> { { "user_id", id }, { "access_token", user.Token } };
            }
            UnityEngine.EngineLoop.RunLater(() => callback?.Invoke(result));
        }

        public static void LogOut()
        {
            Sync();
            token = null;
            ServicesData data = ServicesData.Load();
            if (data.Facebook.LoggedInUser != null)
            {
                data.Facebook.LoggedInUser = null;
                data.Save();
            }
        }

        // Answers "me" or "<user id>" queries with ?fields=name,id,picture...,friends.fields(...), as MiniJSON
        // would parse the Graph reply: Dictionary<string, object> and List<object>.
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback)
        {
            Sync();
            var result = new FacebookResult();
            if (!StandInSettings.Online)
                result.Error = "Network error: cannot reach Facebook, no internet connection";
            else if (token == null)
                result.Error = "An active access token must be used to query information about the current user.";
            else
            {
                string[] parts = (query ?? "").TrimStart('/').Split(new[] { '?' }, 2);
                string path = parts[0] == "me" ? token.UserId : parts[0];
                string fields = "id,name";
                if (parts.Length > 1)
                    foreach (string param in parts[1].Split('&'))
                        if (param.StartsWith("fields="))
                            fields = Uri.UnescapeDataString(param.Substring(7));
                FacebookData facebook = ServicesData.Load().Facebook;
                if (facebook.User(path) == null)
                    result.Error = "Unsupported get request: object '" + path + "' does not exist";
                else
                    result.ResultDictionary = Node(facebook, path, fields);
            }
            UnityEngine.EngineLoop.RunLater(() => callback?.Invoke(result));
        }

        static Dictionary<string, object> Node(FacebookData facebook, string id, string fields)
        {
            var node = new Dictionary<string, object> { { "id", id } };
            foreach (string field in SplitFields(fields))
            {
                int end = field.IndexOfAny(new[] { '.', '(' });
                string name = end < 0 ? field : field.Substring(0, end);
                if (name == "name")
                    node["name"] = facebook.Name(id) ?? "User " + id;
                else if (name == "picture")
                    node["picture"] = new Dictionary<string, object> { { "data", new Dictionary<string, object> { { "url", "standin://picture/" + id }, { "is_silhouette", false } } } };
                else if (name == "friends")
                {
                    string sub = "id,name";
                    int at = field.IndexOf(".fields(");
                    if (at >= 0)
                        sub = field.Substring(at + 8, Closing(field, at + 7) - at - 8);
                    List<object> friends = facebook.FriendsOf(id).Select(f => (object)Node(facebook, f, sub)).ToList();
                    node["friends"] = new Dictionary<string, object>
                    {
                        { "data", friends },
                        { "summary", new Dictionary<string, object> { { "total_count", (long)friends.Count } } }
                    };
                }
            }
            return node;
        }

        // Splits "a,b.fields(c,d),e" at the commas outside brackets.
        static List<string> SplitFields(string fields)
        {
            var list = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= fields.Length; i++)
            {
                if (i == fields.Length || (fields[i] == ',' && depth == 0))
                {
                    string field = fields.Substring(start, i - start).Trim();
                    if (field.Length > 0)
                        list.Add(field);
                    start = i + 1;
                }
                else if (fields[i] == '(')
                    depth++;
                else if (fields[i] == ')')
                    depth--;
            }
            return list;
        }

        static int Closing(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')' && --depth == 0)
                    return i;
            }
            return text.Length;
        }
    }
}
