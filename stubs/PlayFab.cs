// Stand-in for the PlayFab client SDK (namespaces PlayFab and PlayFab.ClientModels), and for the game's PlayFab
// server behind it. Nothing reaches a network: the "server" keeps accounts, player data, statistics, friends,
// inventory and the item catalogue in the JSON file StandInSettings.ServicesFile, read on every call and written
// after every change. Answers come on a later frame (UnityEngine.EngineLoop.RunLater); offline, every call fails.
// The most recent successful login is the one session; a request without PlayFabId means that player.
//
// The data file (camelCase; every section may be left out; a new or empty file means the defaults):
// {
//   "catalog": ["five_lives_pack", "five_moves_bomb_pack"],        // items a receipt may grant (the default)
//   "accounts": [ { "playFabId": "PF000001",
//                   "androidDeviceId": "device-1", "iosDeviceId": null, "customId": null, "facebookId": "fb-1",
//                   "data": { "HighestLevelWon": "12" },          // user data; every key is public
//                   "dataVersion": 3,
//                   "statistics": { "HighestLevelWon": 12, "levelScore_1": 5000 },
//                   "friends": ["PF000002"],                      // friends added with AddFriend (one-way)
//                   "inventory": [ { "itemId": "five_lives_pack", "itemInstanceId": "...", "remainingUses": 1 } ] } ],
//   "usedReceipts": ["<orderId>"],                                  // receipts already redeemed
//   "facebook": { "users": [ { "id": "fb-1", "name": "Ann", "friends": ["fb-2", "fb-3"], "token": "..." } ],
//                 "loggedInUser": "fb-1" }                          // see Facebook.cs
// }
// Facebook friendships count both ways. A player's friends are their "friends" plus the accounts of their
// Facebook friends; a friend leaderboard holds the caller and those friends who have the statistic, highest first
// (ties by PlayFabId), Position counting from 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PlayFab.ClientModels;

namespace PlayFab
{
    /// <summary>
    /// Every API method passes Call a lambda that works on a ServicesData freshly loaded from the
    /// file, together with the session's Account when the method needs a login. Call checks the
    /// online flag and the session, turns a thrown Failure into a PlayFabError, and queues
    /// whichever callback applies. Login sets the static session and remembers which services file
    /// it came from. A session from another file counts as no login, so changing
    /// StandInSettings.ServicesFile ends it. Methods that change anything write the whole file back
    /// through Save before answering.
    /// </summary>
    public static class PlayFabSettings
    {
        public static string TitleId;
    }

    /// <summary>
    /// Members here take their numbers from declaration order, unlike the SDK's enum, which gives
    /// each code a fixed number (InvalidParams is 1000, for one). Casting these codes to or from
    /// int therefore does not match the service.
    /// </summary>
    public enum PlayFabErrorCode
    {
        ConnectionError, NotAuthenticated, InvalidParams, AccountNotFound, AccountBanned, InvalidUsername,
        InvalidUsernameOrPassword, InvalidFacebookToken, LinkedAccountAlreadyClaimed, AccountAlreadyLinked,
        AccountNotLinked, UsersAlreadyFriends, ItemNotFound, NoRemainingUses, InvalidReceipt, ReceiptAlreadyUsed,
        CloudScriptNotFound
    }

    public class PlayFabError
    {
        public int HttpCode;
        public PlayFabErrorCode Error;
        public string ErrorMessage = "";
        public Dictionary<string, List<string>> ErrorDetails = new Dictionary<string, List<string>>();

        public override string ToString()
        {
            return "PlayFabError(" + Error + ", " + ErrorMessage + ", " + HttpCode + ")";
        }
    }

    public static class PlayFabClientAPI
    {
        public static void LoginWithAndroidDeviceID(LoginWithAndroidDeviceIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, false, (d, me) =>
                Login(d, request.TitleId, request.CreateAccount, "AndroidDeviceId", request.AndroidDeviceId, a => a.AndroidDeviceId, (a, v) => a.AndroidDeviceId = v));
        }

        public static void LoginWithIOSDeviceID(LoginWithIOSDeviceIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, false, (d, me) =>
                Login(d, request.TitleId, request.CreateAccount, "DeviceId", request.DeviceId, a => a.IosDeviceId, (a, v) => a.IosDeviceId = v));
        }

        public static void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, false, (d, me) =>
                Login(d, request.TitleId, request.CreateAccount, "CustomId", request.CustomId, a => a.CustomId, (a, v) => a.CustomId = v));
        }

        public static void LoginWithFacebook(LoginWithFacebookRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, false, (d, me) =>
                Login(d, request.TitleId, request.CreateAccount, "AccessToken", FacebookIdOfToken(d, request.AccessToken), a => a.FacebookId, (a, v) => a.FacebookId = v));
        }

        public static void LinkAndroidDeviceID(LinkAndroidDeviceIDRequest request, Action<LinkAndroidDeviceIDResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Link(d, me, "AndroidDeviceId", request.AndroidDeviceId, a => a.AndroidDeviceId, (a, v) => a.AndroidDeviceId = v);
                return new LinkAndroidDeviceIDResult();
            });
        }

        public static void LinkIOSDeviceID(LinkIOSDeviceIDRequest request, Action<LinkIOSDeviceIDResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Link(d, me, "DeviceId", request.DeviceId, a => a.IosDeviceId, (a, v) => a.IosDeviceId = v);
                return new LinkIOSDeviceIDResult();
            });
        }

        public static void LinkFacebookAccount(LinkFacebookAccountRequest request, Action<LinkFacebookAccountResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Link(d, me, "AccessToken", FacebookIdOfToken(d, request.AccessToken), a => a.FacebookId, (a, v) => a.FacebookId = v);
                return new LinkFacebookAccountResult();
            });
        }

        public static void UnlinkAndroidDeviceID(UnlinkAndroidDeviceIDRequest request, Action<UnlinkAndroidDeviceIDResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Unlink(d, me, "Android device id", me.AndroidDeviceId, () => me.AndroidDeviceId = null);
                return new UnlinkAndroidDeviceIDResult();
            });
        }

        public static void UnlinkIOSDeviceID(UnlinkIOSDeviceIDRequest request, Action<UnlinkIOSDeviceIDResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Unlink(d, me, "iOS device id", me.IosDeviceId, () => me.IosDeviceId = null);
                return new UnlinkIOSDeviceIDResult();
            });
        }

        public static void UnlinkFacebookAccount(UnlinkFacebookAccountRequest request, Action<UnlinkFacebookAccountResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                Unlink(d, me, "Facebook account", me.FacebookId, () => me.FacebookId = null);
                return new UnlinkFacebookAccountResult();
            });
        }

        // The game's callbacks take the customData string as a second parameter.
        public static void GetUserData(GetUserDataRequest request, Action<GetUserDataResult, string> resultCallback, Action<PlayFabError> errorCallback, string customData = null)
        {
            Call<GetUserDataResult>(null, r => resultCallback?.Invoke(r, customData), errorCallback, true, (d, me) =>
            {
                Account player = string.IsNullOrEmpty(request.PlayFabId) ? me : d.FindAccount(request.PlayFabId);
                if (player == null)
                    throw Fail(400, PlayFabErrorCode.AccountNotFound, "User not found");
                // Records here carry only Value, unlike PlayFab's UserDataRecord, which also
                // reports LastUpdated and Permission.
                var result = new GetUserDataResult();
                foreach (var pair in player.Data)
                    if (request.Keys == null || request.Keys.Contains(pair.Key))
                        result.Data[pair.Key] = new UserDataRecord { Value = pair.Value };
                return result;
            });
        }

        public static void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (request.Data == null || request.Data.Count == 0)
                    throw Invalid("Data", "At least one key must be given.");
                // request.Permission is never read in this stub, so every key is stored the same
                // way whatever permission the game asks for.
                foreach (var pair in request.Data)
                {
                    if (pair.Value == null)
                        me.Data.Remove(pair.Key);
                    else
                        me.Data[pair.Key] = pair.Value;
                }
                me.DataVersion++;
                d.Save();
                return new UpdateUserDataResult { DataVersion = me.DataVersion };
            });
        }

        public static void UpdateUserStatistics(UpdateUserStatisticsRequest request, Action<UpdateUserStatisticsResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (request.UserStatistics == null || request.UserStatistics.Count == 0)
                    throw Invalid("UserStatistics", "At least one statistic must be given.");
                foreach (var pair in request.UserStatistics)
                    me.Statistics[pair.Key] = pair.Value;
                d.Save();
                return new UpdateUserStatisticsResult();
            });
        }

        public static void GetUserStatistics(GetUserStatisticsRequest request, Action<GetUserStatisticsResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
                new GetUserStatisticsResult { UserStatistics = new Dictionary<string, int>(me.Statistics) });
        }

        public static void GetFriendLeaderboard(GetFriendLeaderboardRequest request, Action<GetLeaderboardResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (string.IsNullOrEmpty(request.StatisticName))
                    throw Invalid("StatisticName", "The StatisticName field is required.");
                int max = request.MaxResultsCount > 0 ? request.MaxResultsCount : 100;
                var players = new List<Account> { me };
                players.AddRange(Friends(d, me, true));
                var board = players.Where(a => a.Statistics.ContainsKey(request.StatisticName))
                    .OrderByDescending(a => a.Statistics[request.StatisticName])
                    .ThenBy(a => a.PlayFabId, StringComparer.Ordinal)
                    .Take(max)
                    .Select((a, i) => new PlayerLeaderboardEntry { PlayFabId = a.PlayFabId, StatValue = a.Statistics[request.StatisticName], Position = i });
                return new GetLeaderboardResult { Leaderboard = board.ToList() };
            });
        }

        public static void GetFriendsList(GetFriendsListRequest request, Action<GetFriendsListResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
                new GetFriendsListResult
                {
                    Friends = Friends(d, me, request.IncludeFacebookFriends)
                        .Select(a => new FriendInfo { FriendPlayFabId = a.PlayFabId, Username = d.Facebook.Name(a.FacebookId) }).ToList()
                });
        }

        public static void AddFriend(AddFriendRequest request, Action<AddFriendResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (string.IsNullOrEmpty(request.FriendPlayFabId))
                    throw Invalid("FriendPlayFabId", "A friend must be named.");
                Account friend = d.FindAccount(request.FriendPlayFabId);
                if (friend == null || friend == me)
                    throw Fail(400, PlayFabErrorCode.AccountNotFound, "User not found");
                if (me.Friends.Contains(friend.PlayFabId))
                    throw Fail(400, PlayFabErrorCode.UsersAlreadyFriends, "Users are already friends");
                me.Friends.Add(friend.PlayFabId);
                d.Save();
                return new AddFriendResult { Created = true };
            });
        }

        public static void GetPlayFabIDsFromFacebookIDs(GetPlayFabIDsFromFacebookIDsRequest request, Action<GetPlayFabIDsFromFacebookIDsResult, string> resultCallback, Action<PlayFabError> errorCallback, string customData = null)
        {
            Call<GetPlayFabIDsFromFacebookIDsResult>(null, r => resultCallback?.Invoke(r, customData), errorCallback, true, (d, me) =>
            {
                if (request.FacebookIDs == null)
                    throw Invalid("FacebookIDs", "The FacebookIDs field is required.");
                return new GetPlayFabIDsFromFacebookIDsResult
                {
                    Data = request.FacebookIDs.Select(id => new FacebookPlayFabIdPair
                    {
                        PlayFabId = d.Accounts.Where(a => a.FacebookId == id).Select(a => a.PlayFabId).FirstOrDefault()
                    }).ToList()
                };
            });
        }

        public static void GetCloudScriptUrl(GetCloudScriptUrlRequest request, Action<GetCloudScriptUrlResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            // The result holds no Url in this stub, whereas PlayFab's GetCloudScriptUrl answers
            // with the address of the title's cloud script endpoint.
            Call(customData, resultCallback, errorCallback, true, (d, me) => new GetCloudScriptUrlResult());
        }

        // The title's one cloud script action: "deleteallplayers" wipes every player's data, statistics, friends and
        // inventory (the accounts and their logins stay).
        public static void RunCloudScript(RunCloudScriptRequest request, Action<RunCloudScriptResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (request.ActionId != "deleteallplayers")
                    throw Fail(400, PlayFabErrorCode.CloudScriptNotFound, "No cloud script action named " + request.ActionId);
                foreach (Account a in d.Accounts)
                {
                    a.Data.Clear();
                    a.Statistics.Clear();
                    a.Friends.Clear();
                    a.Inventory.Clear();
                    a.DataVersion++;
                }
                d.Save();
                return new RunCloudScriptResult
                {
                    ActionLog = "deleteallplayers: wiped the data of " + d.Accounts.Count + " players",
                    Results = "{\"playersWiped\":" + d.Accounts.Count + "}"
                };
            });
        }

        public static void ValidateGooglePlayPurchase(ValidateGooglePlayPurchaseRequest request, Action<ValidateGooglePlayPurchaseResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (string.IsNullOrEmpty(request.ReceiptJson))
                    throw Invalid("ReceiptJson", "The ReceiptJson field is required.");
                if (!Soomla.Store.StoreReceipts.Issued(request.ReceiptJson, request.Signature))
                    throw Fail(400, PlayFabErrorCode.InvalidReceipt, "Receipt is not valid: the signature does not match");
                Redeem(d, me, request.ReceiptJson);
                return new ValidateGooglePlayPurchaseResult();
            });
        }

        // ReceiptData: the receipt JSON, plain or in base64.
        public static void ValidateIOSReceipt(ValidateIOSReceiptRequest request, Action<ValidateIOSReceiptResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (string.IsNullOrEmpty(request.ReceiptData))
                    throw Invalid("ReceiptData", "The ReceiptData field is required.");
                // PlayFab sends the base64 receipt to Apple for checking. In this stub it is only
                // decoded, if not already plain JSON, and read locally. CurrencyCode and
                // PurchasePrice are not read.
                string json = request.ReceiptData.TrimStart().StartsWith("{") ? request.ReceiptData : FromBase64(request.ReceiptData);
                if (json == null || !Soomla.Store.StoreReceipts.Issued(json, null))
                    throw Fail(400, PlayFabErrorCode.InvalidReceipt, "Receipt is not valid");
                Redeem(d, me, json);
                return new ValidateIOSReceiptResult();
            });
        }

        public static void GetUserInventory(GetUserInventoryRequest request, Action<GetUserInventoryResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
                new GetUserInventoryResult
                {
                    Inventory = me.Inventory.Select(i => new ItemInstance { ItemId = i.ItemId, ItemInstanceId = i.ItemInstanceId, RemainingUses = i.RemainingUses }).ToList()
                });
        }

        public static void ConsumeItem(ConsumeItemRequest request, Action<ConsumeItemResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(customData, resultCallback, errorCallback, true, (d, me) =>
            {
                if (string.IsNullOrEmpty(request.ItemInstanceId))
                    throw Invalid("ItemInstanceId", "The ItemInstanceId field is required.");
                if (request.ConsumeCount < 1)
                    throw Invalid("ConsumeCount", "ConsumeCount must be at least 1.");
                InventoryItem item = me.Inventory.FirstOrDefault(i => i.ItemInstanceId == request.ItemInstanceId);
                if (item == null)
                    throw Fail(400, PlayFabErrorCode.ItemNotFound, "Item instance " + request.ItemInstanceId + " not found");
                if ((item.RemainingUses ?? 0) < request.ConsumeCount)
                    throw Fail(400, PlayFabErrorCode.NoRemainingUses, "Item instance " + request.ItemInstanceId + " has not enough uses left");
                item.RemainingUses -= request.ConsumeCount;
                if (item.RemainingUses == 0)
                    me.Inventory.Remove(item);
                d.Save();
                return new ConsumeItemResult();
            });
        }

        // ---- the server ----

        static string session, sessionFile;

        class Failure : Exception
        {
            public PlayFabError Error;
        }

        static Failure Fail(int httpCode, PlayFabErrorCode code, string message)
        {
            return new Failure { Error = new PlayFabError { HttpCode = httpCode, Error = code, ErrorMessage = message } };
        }

        static Failure Invalid(string field, string message)
        {
            Failure f = Fail(400, PlayFabErrorCode.InvalidParams, "Invalid input parameters");
            f.Error.ErrorDetails[field] = new List<string> { message };
            return f;
        }

        // Handles the request now, as the server would on receiving it, and answers on the next frame.
        static void Call<T>(object customData, Action<T> resultCallback, Action<PlayFabError> errorCallback, bool needsSession, Func<ServicesData, Account, T> work) where T : PlayFabResultCommon
        {
            T result = null;
            PlayFabError error = null;
            try
            {
                if (!StandInSettings.Online)
                    throw Fail(0, PlayFabErrorCode.ConnectionError, "Cannot connect to the PlayFab server: no internet connection");
                ServicesData data = ServicesData.Load();
                Account me = null;
                if (needsSession)
                {
                    me = sessionFile == StandInSettings.ServicesFile ? data.FindAccount(session) : null;
                    if (me == null)
                        throw Fail(401, PlayFabErrorCode.NotAuthenticated, "Not logged in: no session or an invalid ticket");
                }
                result = work(data, me);
                result.CustomData = customData;
            }
            catch (Failure f)
            {
                error = f.Error;
            }
            UnityEngine.EngineLoop.RunLater(() =>
            {
                if (error != null)
                    errorCallback?.Invoke(error);
                else
                    resultCallback?.Invoke(result);
            });
        }

        static LoginResult Login(ServicesData d, string titleId, bool create, string field, string key, Func<Account, string> get, Action<Account, string> set)
        {
            if (string.IsNullOrEmpty(titleId ?? PlayFabSettings.TitleId))
                throw Invalid("TitleId", "The TitleId field is required.");
            if (string.IsNullOrEmpty(key))
                throw Invalid(field, "The " + field + " field is required.");
            Account account = d.Accounts.FirstOrDefault(a => get(a) == key);
            if (account == null)
            {
                if (!create)
                    throw Fail(400, PlayFabErrorCode.AccountNotFound, "User not found");
                account = d.NewAccount();
                set(account, key);
                d.Save();
            }
            session = account.PlayFabId;
            sessionFile = StandInSettings.ServicesFile;
            // Only PlayFabId is returned in this stub. PlayFab's LoginResult also carries a
            // SessionTicket and NewlyCreated, and here the session lives only in this class's
            // static fields.
            return new LoginResult { PlayFabId = account.PlayFabId };
        }

        static void Link(ServicesData d, Account me, string field, string key, Func<Account, string> get, Action<Account, string> set)
        {
            if (string.IsNullOrEmpty(key))
                throw Invalid(field, "The " + field + " field is required.");
            if (d.Accounts.Any(a => a != me && get(a) == key))
                throw Fail(400, PlayFabErrorCode.LinkedAccountAlreadyClaimed, "This " + field + " is already linked to another player");
            if (get(me) != null && get(me) != key)
                throw Fail(400, PlayFabErrorCode.AccountAlreadyLinked, "The player already has a different " + field + " linked");
            set(me, key);
            d.Save();
        }

        static void Unlink(ServicesData d, Account me, string what, string current, Action clear)
        {
            if (current == null)
                throw Fail(400, PlayFabErrorCode.AccountNotLinked, "No " + what + " is linked to this player");
            clear();
            d.Save();
        }

        // The Facebook user whose current token this is (the Facebook stand-in issues tokens at login).
        static string FacebookIdOfToken(ServicesData d, string token)
        {
            if (string.IsNullOrEmpty(token))
                return null;
            FacebookUserData user = d.Facebook.Users.FirstOrDefault(u => u.Token == token);
            if (user == null)
                throw Fail(400, PlayFabErrorCode.InvalidFacebookToken, "Invalid Facebook access token");
            return user.Id;
        }

        static List<Account> Friends(ServicesData d, Account me, bool includeFacebook)
        {
            var friends = me.Friends.Select(d.FindAccount).Where(a => a != null).ToList();
            if (includeFacebook && me.FacebookId != null)
                foreach (string fbId in d.Facebook.FriendsOf(me.FacebookId))
                    friends.AddRange(d.Accounts.Where(a => a.FacebookId == fbId && a != me));
            return friends.Distinct().ToList();
        }

        // A receipt grants its productId once, if that item is in the catalogue.
        static void Redeem(ServicesData d, Account me, string receiptJson)
        {
            JObject receipt;
            try { receipt = JObject.Parse(receiptJson); }
            catch (JsonException) { throw Fail(400, PlayFabErrorCode.InvalidReceipt, "Receipt is not valid JSON"); }
            string productId = (string)receipt["productId"];
            string orderId = (string)receipt["orderId"];
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(orderId))
                throw Fail(400, PlayFabErrorCode.InvalidReceipt, "Receipt lacks productId or orderId");
            if (d.UsedReceipts.Contains(orderId))
                throw Fail(400, PlayFabErrorCode.ReceiptAlreadyUsed, "Receipt " + orderId + " was already used");
            if (!d.Catalog.Contains(productId))
                throw Fail(400, PlayFabErrorCode.ItemNotFound, "Item " + productId + " is not in the catalogue");
            d.UsedReceipts.Add(orderId);
            me.Inventory.Add(new InventoryItem { ItemId = productId, ItemInstanceId = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(), RemainingUses = 1 });
            d.Save();
        }

        static string FromBase64(string text)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
            catch (FormatException) { return null; }
        }
    }

    // ---- the data file (shared with the Facebook stand-in) ----

    internal class ServicesData
    {
        public List<string> Catalog = new List<string> { "five_lives_pack", "five_moves_bomb_pack" };
        public List<Account> Accounts = new List<Account>();
        public List<string> UsedReceipts = new List<string>();
        public FacebookData Facebook = new FacebookData();

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        public static ServicesData Load()
        {
            string path = StandInSettings.ServicesFile;
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            ServicesData data = string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<ServicesData>(text, settings);
            return data ?? new ServicesData();
        }

        public void Save()
        {
            string path = StandInSettings.ServicesFile;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, settings));
        }

        public Account FindAccount(string playFabId)
        {
            return playFabId == null ? null : Accounts.FirstOrDefault(a => a.PlayFabId == playFabId);
        }

        public Account NewAccount()
        {
            int n = Accounts.Count + 1;
            while (FindAccount("PF" + n.ToString("D6")) != null)
                n++;
            var account = new Account { PlayFabId = "PF" + n.ToString("D6") };
            Accounts.Add(account);
            return account;
        }
    }

    internal class Account
    {
        public string PlayFabId, AndroidDeviceId, IosDeviceId, CustomId, FacebookId;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public int DataVersion;
        public Dictionary<string, int> Statistics = new Dictionary<string, int>();
        public List<string> Friends = new List<string>();
        public List<InventoryItem> Inventory = new List<InventoryItem>();
    }

    internal class InventoryItem
    {
        public string ItemId, ItemInstanceId;
        public int? RemainingUses;
    }

    internal class FacebookData
    {
        public List<FacebookUserData> Users = new List<FacebookUserData>();
        public string LoggedInUser;

        public FacebookUserData User(string id)
        {
            return id == null ? null : Users.FirstOrDefault(u => u.Id == id);
        }

        public string Name(string id)
        {
            FacebookUserData user = User(id);
            return user == null ? null : user.Name;
        }

        // Facebook friendships go both ways, whichever side lists them.
        public List<string> FriendsOf(string id)
        {
            var friends = new List<string>(User(id)?.Friends ?? new List<string>());
            friends.AddRange(Users.Where(u => u.Friends.Contains(id)).Select(u => u.Id));
            return friends.Where(f => f != id).Distinct().ToList();
        }
    }

    internal class FacebookUserData
    {
        public string Id, Name, Token;
        public List<string> Friends = new List<string>();
    }
}

namespace PlayFab.ClientModels
{
    public enum UserDataPermission { Public }

    public class PlayFabResultCommon
    {
        public object CustomData;
    }

    public class LoginWithAndroidDeviceIDRequest { public string AndroidDeviceId, TitleId; public bool CreateAccount; }
    public class LoginWithIOSDeviceIDRequest { public string DeviceId, TitleId; public bool CreateAccount; }
    public class LoginWithCustomIDRequest { public string CustomId, TitleId; public bool CreateAccount; }
    public class LoginWithFacebookRequest { public string AccessToken, TitleId; public bool CreateAccount; }
    public class LoginResult : PlayFabResultCommon { public string PlayFabId; }

    public class LinkAndroidDeviceIDRequest { public string AndroidDeviceId; }
    public class LinkIOSDeviceIDRequest { public string DeviceId; }
    public class LinkFacebookAccountRequest { public string AccessToken; }
    public class UnlinkAndroidDeviceIDRequest { }
    public class UnlinkIOSDeviceIDRequest { }
    public class UnlinkFacebookAccountRequest { }
    public class LinkAndroidDeviceIDResult : PlayFabResultCommon { }
    public class LinkIOSDeviceIDResult : PlayFabResultCommon { }
    public class LinkFacebookAccountResult : PlayFabResultCommon { }
    public class UnlinkAndroidDeviceIDResult : PlayFabResultCommon { }
    public class UnlinkIOSDeviceIDResult : PlayFabResultCommon { }
    public class UnlinkFacebookAccountResult : PlayFabResultCommon { }

    public class GetUserDataRequest { public string PlayFabId; public List<string> Keys; }
    public class UserDataRecord { public string Value; }
    public class GetUserDataResult : PlayFabResultCommon { public Dictionary<string, UserDataRecord> Data = new Dictionary<string, UserDataRecord>(); }
    public class UpdateUserDataRequest { public Dictionary<string, string> Data; public UserDataPermission Permission; }
    public class UpdateUserDataResult : PlayFabResultCommon { public int DataVersion; }

    public class UpdateUserStatisticsRequest { public Dictionary<string, int> UserStatistics; }
    public class UpdateUserStatisticsResult : PlayFabResultCommon { }
    public class GetUserStatisticsRequest { }
    public class GetUserStatisticsResult : PlayFabResultCommon { public Dictionary<string, int> UserStatistics; }

    public class GetFriendLeaderboardRequest { public string StatisticName; public int MaxResultsCount; }
    public class PlayerLeaderboardEntry { public string PlayFabId; public int StatValue, Position; }
    public class GetLeaderboardResult : PlayFabResultCommon { public List<PlayerLeaderboardEntry> Leaderboard; }

    public class GetFriendsListRequest { public bool IncludeFacebookFriends; }
    public class FriendInfo { public string FriendPlayFabId, Username; }
    public class GetFriendsListResult : PlayFabResultCommon { public List<FriendInfo> Friends; }
    public class AddFriendRequest { public string FriendPlayFabId; }
    public class AddFriendResult : PlayFabResultCommon { public bool Created; }

    public class GetPlayFabIDsFromFacebookIDsRequest { public List<string> FacebookIDs; }
    public class FacebookPlayFabIdPair { public string PlayFabId; }
    public class GetPlayFabIDsFromFacebookIDsResult : PlayFabResultCommon { public List<FacebookPlayFabIdPair> Data; }

    public class GetCloudScriptUrlRequest { public bool Testing; }
    public class GetCloudScriptUrlResult : PlayFabResultCommon { }
    public class RunCloudScriptRequest { public string ActionId; }
    public class RunCloudScriptResult : PlayFabResultCommon { public string ActionLog; public object Results; }

    public class ValidateGooglePlayPurchaseRequest { public string ReceiptJson, Signature; }
    public class ValidateGooglePlayPurchaseResult : PlayFabResultCommon { }
    public class ValidateIOSReceiptRequest { public string ReceiptData, CurrencyCode; public int PurchasePrice; }
    public class ValidateIOSReceiptResult : PlayFabResultCommon { }

    public class GetUserInventoryRequest { }
    public class ItemInstance { public string ItemId, ItemInstanceId; public int? RemainingUses; }
    public class GetUserInventoryResult : PlayFabResultCommon { public List<ItemInstance> Inventory; }
    public class ConsumeItemRequest { public string ItemInstanceId; public int ConsumeCount; }
    public class ConsumeItemResult : PlayFabResultCommon { }
}
