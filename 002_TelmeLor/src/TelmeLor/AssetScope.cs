using System;

namespace TelmeLor
{
    /// <summary>
    /// The owner of an asset namespace: a person (their own assets) or an organization
    /// (the org's library). Every asset layer — layouts, facade kits, building
    /// templates — is addressed by one of these.
    ///
    /// Path shapes, per family:
    ///
    ///   index:  assets/{kind}s/{id}/{family}
    ///   data:   assets_data/{kind}s/{id}/{family}
    ///
    /// e.g. personal/{uid}/building_templates, orgs/{orgId}/facade_kit.
    /// </summary>
    public sealed class AssetScope
    {
        public const string KindPersonal = "personal";
        public const string KindOrg = "org";

        /// <summary>"personal" or "org".</summary>
        public string Kind { get; }

        /// <summary>The uid (personal) or org id (org).</summary>
        public string Id { get; }

        /// <summary>Display label; falls back to the id.</summary>
        public string Label { get; }

        private AssetScope(string kind, string id, string label)
        {
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(new[] { '.', '#', '$', '/', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid asset scope id: '" + id + "'", nameof(id));
            Kind = kind;
            Id = id;
            Label = label ?? id;
        }

        public static AssetScope Personal(string uid, string label = "My assets")
            => new AssetScope(KindPersonal, uid, label);

        public static AssetScope Org(string orgId, string label = null)
            => new AssetScope(KindOrg, orgId, label);

        /// <summary>The "{kind}s/{id}" path segment shared by both the index and the data prefix.</summary>
        public string Segment => (Kind == KindOrg ? "orgs/" : "personal/") + Id;
    }

    /// <summary>
    /// Builds asset paths from an AssetScope.
    ///
    /// The Legacy* variants build the older account-rooted paths:
    /// users/{accountId}/assets/{family} for the index and
    /// user_data/{accountId}/{family} for the data prefix.
    /// </summary>
    public static class AAssetScope
    {
        // Asset families the plugin persists.
        public const string FamilyLayouts = "layouts";
        public const string FamilyFacadeKit = "facade_kit";
        public const string FamilyBuildingTemplates = "building_templates";

        /// assets/{kind}s/{id}/{family}
        public static string IndexPath(AssetScope scope, string family)
            => "assets/" + scope.Segment + "/" + family;

        /// assets_data/{kind}s/{id}/{family}
        public static string DataPrefix(AssetScope scope, string family)
            => "assets_data/" + scope.Segment + "/" + family;

        /// Legacy account-rooted index.
        public static string LegacyIndexPath(string accountId, string family)
            => "users/" + accountId + "/assets/" + family;

        /// Legacy account-rooted data prefix.
        public static string LegacyDataPrefix(string accountId, string family)
            => "user_data/" + accountId + "/" + family;
    }
}
