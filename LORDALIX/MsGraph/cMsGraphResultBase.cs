/*
 * Wraps Graph answers. The base class keeps the raw result and, when that result is a JObject,
 * reads id, displayName (falling back to name) and @odata.context from it. The application and
 * user classes copy a base result and read their own extra fields the same way. The user class
 * builds its directoryObjects URL through cMsGraphBase.GetUrl, so it uses whatever GraphUrl holds
 * when the object is built. The user collection keys users by UserPrincipalName and keeps the
 * first user for a repeated name.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LORDALIX.MsGraph
{
    /// <summary>
    /// One Graph answer: Result holds the JSON object (or true for 204, the Location for 202).
    /// </summary>
    public class cMsGraphResultBase
    {
        public dynamic Result { get; private set; } = null;
        public string ID { get; private set; } = null;
        public string DisplayName { get; private set; } = null;
        public string Context { get; private set; } = null;

        /// <summary>
        /// Takes the fields over as they are without reading the JSON again; the typed subclasses
        /// chain to this constructor.
        /// </summary>
        public cMsGraphResultBase(cMsGraphResultBase Result)
        {
            this.Result = Result.Result;
            ID = Result.ID;
            DisplayName = Result.DisplayName;
            Context = Result.Context;
        }

        /// <summary>
        /// For a result that is not a JObject, such as true for 204 or a Location string for 202,
        /// all three fields stay null, because GetStringFromDynamic then returns null.
        /// </summary>
        public cMsGraphResultBase(object Result)
        {
            this.Result = Result;
            ID = GetStringFromDynamic(Result, "id");
            DisplayName = GetStringFromDynamic(Result, "displayName") ?? GetStringFromDynamic(Result, "name");
            Context = GetStringFromDynamic(Result, "@odata.context");
        }

        public static string GetStringFromDynamic(object Data, string Name)
        {
            // A missing key and an explicit JSON null both give null. Any other token comes back
            // as its ToString text, so a number or nested object also arrives as a string.
            JToken Value = (Data as JObject)?[Name];
            return Value == null || Value.Type == JTokenType.Null ? null : Value.ToString();
        }
    }

    public class cMsGraphResultApplication : cMsGraphResultBase
    {
        public string PublisherDomain { get; private set; } = null;

        public cMsGraphResultApplication(cMsGraphResultBase Result) : base(Result)
        {
            PublisherDomain = GetStringFromDynamic(Result.Result, "publisherDomain");
        }
    }

    public class cMsGraphResultUser : cMsGraphResultBase
    {
        public string GivenName { get; private set; } = null;
        public string SurName { get; private set; } = null;
        public string UserPrincipalName { get; private set; } = null;
        public string EMail { get; private set; } = null;
        /// <summary>
        /// The directory object URL that the $ref calls take.
        /// </summary>
        public string ODataId { get; private set; } = null;

        public cMsGraphResultUser(cMsGraphResultBase Result) : base(Result)
        {
            GivenName = GetStringFromDynamic(Result.Result, "givenName");
            SurName = GetStringFromDynamic(Result.Result, "surname");
            UserPrincipalName = GetStringFromDynamic(Result.Result, "userPrincipalName");
            EMail = GetStringFromDynamic(Result.Result, "mail");
            // Only an answer with an id gets an ODataId; for example, id "abc" gives GraphUrl plus
            // "/v1.0/directoryObjects/abc".
            if (!string.IsNullOrEmpty(ID))
                ODataId = cMsGraphBase.GetUrl("directoryObjects/" + ID);
        }
    }

    public class cMsGraphCollectionUsers : SortedList<string, cMsGraphResultUser> // Key is UserPrincipalName
    {
        public cMsGraphCollectionUsers(int Capacity) : base(Capacity)
        {
        }

        public void Add(cMsGraphResultUser User)
        {
            // A UserPrincipalName that is already present is skipped, where SortedList.Add would
            // throw. A null UserPrincipalName still throws in ContainsKey.
            if (!ContainsKey(User.UserPrincipalName))
                base.Add(User.UserPrincipalName, User);
        }
    }
}
