// Small working replacement of the AdventureBackpacks API client the plugin calls. Not the mod itself.
namespace AdventureBackpacks.API.Client { public static partial class ABAPIClient { } }
