/*
 * Each method here turns an IAvalancheConnection into one new request object. The object is fixed
 * to an endpoint string, a RequestFormat and either a RequestMethod or a content type. The methods
 * only construct and return; the class has no fields, so every call yields an independent instance
 * that the caller configures further. Endpoint strings come either from nameof, which ties the
 * string sent to the C# method name, or from a literal, which lets the two differ. Four request
 * types are built: AvalancheRequest with a throwOnError flag, AvalancheRawRequest without one,
 * AvalancheRequestWithBody taking a content type instead of a RequestMethod, and
 * AvalancheRawRequestWithBody taking a method, an optional body and a content type.
 */
using QuadeRex;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Provides per-endpoint <see cref="AvalancheRequest{TKnownFields}"/> factories
    /// for Avalanche endpoints. Each method creates a request with the matching
    /// endpoint name, format and method, for example
    /// <c>connection.GetSymbolTreePath().WithParam(...).Request()</c>.
    /// </summary>
    public static class AvalancheQueries
    {
        /// <summary>
        /// The endpoint string is nameof(GetPriceAlerts), which the compiler turns into
        /// "GetPriceAlerts", so renaming this method also renames the endpoint. It is paired with
        /// Xml and Get, unlike the time-zone and search queries below, which use Csv.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetPriceAlerts(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetPriceAlerts), RequestFormat.Xml, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Same shape as GetPriceAlerts except for RequestMethod.Post. The endpoint again comes
        /// from nameof, so it is "SavePriceAlert" and follows any rename of this method.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> SavePriceAlert(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(SavePriceAlert), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// Also Post with nameof, giving "RemovePriceAlert". The connection argument is passed
        /// through unchanged and is not checked for null here, so a null receiver reaches the
        /// AvalancheRequest constructor as is.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> RemovePriceAlert(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(RemovePriceAlert), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// Csv with Get is the most common pairing in this class. Through nameof, the endpoint
        /// resolves to "GetTimeZone".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetTimeZone(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetTimeZone), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllTimeZones(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetAllTimeZones), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// SymbolSearch and ExactSymbolSearch build identical requests apart from the endpoint
        /// string. Any difference in how they match is therefore not decided by this code.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> SymbolSearch(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(SymbolSearch), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> ExactSymbolSearch(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(ExactSymbolSearch), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// nameof gives "GetEnabledExchanges". This is the last nameof-based factory before a run
        /// of literal endpoint strings that lasts until DeleteMarketScript.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetEnabledExchanges(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetEnabledExchanges), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The literal starts with a lowercase letter, "getSymbolTreeDataProviders", while the
        /// method name starts with uppercase. nameof would produce "GetSymbolTreeDataProviders", so
        /// switching to nameof would change the string sent.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreeDataProviders(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "getSymbolTreeDataProviders", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The literal equals the method name. Unlike the nameof factories, renaming this method
        /// leaves the endpoint "GetUserList" unchanged.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetUserList(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetUserList", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The method name and endpoint differ: GetWorkspaceList sends "ListFiles", so searching
        /// for the endpoint string will not turn up this method by its name.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetWorkspaceList(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "ListFiles", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetSymbolTreeBranch and GetSymbolTreeSymbols are built the same way, with Csv, Get and
        /// throwOnError true. Only the literal endpoint differs.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreeBranch(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetSymbolTreeBranch", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreeSymbols(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetSymbolTreeSymbols", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The method name has a trailing "List" that the endpoint "GetUsersWithActiveWorkspace"
        /// lacks.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetUsersWithActiveWorkspaceList(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetUsersWithActiveWorkspace", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Sends the unprefixed "GetSymbolTreeCurveBranch". Its Pdh counterpart below returns the
        /// same type with the same settings but a different endpoint, so callers pick the endpoint
        /// only by which method they call.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreeCurveBranch(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetSymbolTreeCurveBranch", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The Pdh variant sends a dotted "Prop." endpoint whose last part, "GetCurveFolders", does
        /// not match the method name. The link between the two exists only in this line.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetPdhSymbolTreeCurveBranch(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetCurveFolders", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreeCurveSymbols(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetSymbolTreeCurveSymbols", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Like the branch pair, the Pdh symbols query maps to "Prop.GetCurveSymbols" rather than
        /// to a name derived from the method.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetPdhSymbolTreeCurveSymbols(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetCurveSymbols", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Sends "GetHolidays" with no prefix. GetCalendarHolidays further down sends
        /// "Prop.GetHolidays", so the two holiday methods reach different endpoints even though
        /// they share the final segment.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetHolidays(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetHolidays", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetChain maps to the dotted "Prop.GetChain", even though it sits among unprefixed
        /// queries.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetChain(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetChain", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetMarketScript and FindMarketScript build identical Csv Get requests. Any difference
        /// between them lies in the endpoint string and in what the caller adds to the returned
        /// request.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetMarketScript", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> FindMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "FindMarketScript", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetMarketScripts, GetAllMarketScripts and GetAllMarketScriptsMarkPublic differ only in
        /// endpoint. The market script reads use Csv with Get, while the writes starting at
        /// DeleteMarketScript use Xml with Post.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetMarketScripts(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetMarketScripts", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllMarketScripts(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetAllMarketScripts", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The literal endpoint equals the method name, with Csv and Get. throwOnError is true, as
        /// it is for every AvalancheRequest here except the two parameter queries that pass false.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetAllCurveFormulas(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetAllCurveFormulas", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetMarketScriptFolder", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The endpoint keeps the underscore and lowercase suffix "_markpublic", which the
        /// PascalCase method name drops. The literal is what is passed to the request.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetAllMarketScriptsMarkPublic(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetAllMarketScripts_markpublic", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetMarketScriptFolders and GetAllMarketScriptFolders follow the same pattern as the
        /// script list queries, Csv with Get and literal endpoints equal to the method names.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetMarketScriptFolders(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetMarketScriptFolders", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllMarketScriptFolders(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetAllMarketScriptFolders", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// This starts the market script writes. Each one through CopyMarketScriptMulti uses Xml
        /// with Post, and all except the copy use nameof, so their endpoints track the method
        /// names.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> DeleteMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(DeleteMarketScript), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> DeleteMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(DeleteMarketScriptFolder), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// MoveMarketScript and MoveMarketScriptFolder differ only in endpoint. These factories
        /// take only the connection, so any arguments the endpoint needs are added by the caller on
        /// the returned request.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> MoveMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(MoveMarketScript), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> MoveMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(MoveMarketScriptFolder), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// Create, Edit and Rename each come in a script form and a folder form. Each pair differs
        /// only in the nameof-derived endpoint, for example "CreateMarketScript" versus
        /// "CreateMarketScriptFolder".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> CreateMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(CreateMarketScript), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> CreateMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(CreateMarketScriptFolder), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> EditMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(EditMarketScript), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> EditMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(EditMarketScriptFolder), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// Renaming this C# method would rename the endpoint too, because
        /// nameof(RenameMarketScript) is evaluated at compile time to "RenameMarketScript".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> RenameMarketScript(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(RenameMarketScript), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> RenameMarketScriptFolder(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(RenameMarketScriptFolder), RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// This is the only market script write with a literal endpoint. The method name
        /// CopyMarketScriptMulti becomes "CopyMarketScript_multi", with an underscore and lowercase
        /// suffix that nameof could not produce.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> CopyMarketScriptMulti(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "CopyMarketScript_multi", RequestFormat.Xml, RequestMethod.Post, throwOnError: true);
        }

        // Tree helper queries
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolTreePath(this IAvalancheConnection connection)
        {
            // GetSymbolTreePath sends "GetTreePath", dropping "Symbol" from the method name, with
            // Csv and Get like the root queries that follow.
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetTreePath", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetRoots(this IAvalancheConnection connection)
        {
            // GetRoots, GetAllRoots, GetAllPublicRoots and GetMyRoots all use nameof, so each
            // endpoint equals its method name, for example "GetAllPublicRoots". All four use Csv,
            // Get and throwOnError true.
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetRoots), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllRoots(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetAllRoots), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllPublicRoots(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetAllPublicRoots), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetMyRoots(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetMyRoots), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetMyProprietaryRoots(this IAvalancheConnection connection)
        {
            // Unlike the neighbouring root queries, this one uses a literal, "GetMyPropRoots",
            // which is shorter than the method name.
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetMyPropRoots", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetOptionGroups(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetOptionGroups), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetUserDataSources(this IAvalancheConnection connection)
        {
            // A "Prop." endpoint built with the same AvalancheRequest type and settings as the
            // unprefixed queries. The prefix exists only in the string.
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetUserDataSources", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        // ------------------------------------------------------------------
        // Local user properties (Prop.*)
        // ------------------------------------------------------------------

        public static AvalancheRequest<AvalancheKnownFields> CreateSymbolLocal(this IAvalancheConnection connection)
        {
            // The local property factories pair Csv with Post for writes and Csv with Get for
            // reads. The Local suffix on the method names is not sent: for example,
            // CreateSymbolLocal sends "Prop.CreateSymbol".
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.CreateSymbol", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> DeleteSymbolLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.DeleteSymbol", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> EditSymbolLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.EditSymbol", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// GetSymbolLocal and GetSymbolsLocal are the reads in the symbol group and use Get. Their
        /// endpoints, "Prop.GetSymbol" and "Prop.GetSymbols", differ only by a trailing s.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetSymbol", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetSymbolsLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetSymbols", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Moving and renaming a symbol use Post, like the create, delete and edit factories above.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> MoveSymbolLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.MoveSymbol", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> RenameSymbolLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.RenameSymbol", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// The folder factories mirror the symbol ones: create, delete, edit, move and rename use
        /// Post, while GetFoldersLocal reads with Get.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> CreateFolderLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.CreateFolder", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> DeleteFolderLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.DeleteFolder", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> EditFolderLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.EditFolder", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetFoldersLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetFolders", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> MoveFolderLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.MoveFolder", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> RenameFolderLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.RenameFolder", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// GetGroupsLocal and GetFolderGroupsLocal read with Get. AssignFolderToGroupLocal and
        /// RemoveFolderFromGroupLocal post to "Prop.AssignFolderToGroup" and
        /// "Prop.RemoveFolderFromGroup".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetGroupsLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetGroups", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetFolderGroupsLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetFolderGroups", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> AssignFolderToGroupLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.AssignFolderToGroup", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> RemoveFolderFromGroupLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.RemoveFolderFromGroup", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// This endpoint is "CreateDailyLocal", with no "Prop." prefix and the Local suffix kept in
        /// the string sent. GetDailyLocal below follows the same form with Get.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> CreateDailyLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "CreateDailyLocal", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetDailyLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetDailyLocal", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetSymbolPathLocal and GetFolderPathLocal return to the "Prop." prefix and drop the
        /// Local suffix.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolPathLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetSymbolPath", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetFolderPathLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetFolderPath", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// This is not the same endpoint as GetUserList earlier: this method sends "Prop.GetUsers",
        /// while that one sends "GetUserList".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetUsersLocal(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetUsers", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// LogTaskError posts to a "Prop." endpoint with Csv and throwOnError true, the same
        /// settings as the local write factories above.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> LogTaskError(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.LogTaskError", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// GetBootstrapParams passes throwOnError: true, while the two factories after it pass
        /// false. Apart from the endpoint, that flag is the only setting that separates these
        /// three.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetBootstrapParams(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetBootstrapParams", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// This is one of exactly two AvalancheRequest factories here that pass throwOnError:
        /// false, the other being GetUserPublicParams. Every other AvalancheRequest in this class
        /// passes true.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetUserAgentBootstrapParams(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetUserAgentBootstrapParams", RequestFormat.Csv, RequestMethod.Get, throwOnError: false);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetUserPublicParams(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetUserPublicParams", RequestFormat.Csv, RequestMethod.Get, throwOnError: false);
        }

        /// <summary>
        /// Parameter reads use Get, while CreateParameter, DeleteParameter and DeleteParameterSet
        /// use Post. All are Csv with literals equal to their method names.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetParameterSets(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetParameterSets", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetParameters(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetParameters", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> CreateParameter(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "CreateParameter", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> DeleteParameter(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "DeleteParameter", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> DeleteParameterSet(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "DeleteParameterSet", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        /// <summary>
        /// AssignBootstrapParamsToUser and RemoveBootstrapParamsForUser use Post, while
        /// ListBootstrapParamSetsForUser and GetParameterSetUsers read with Get.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> AssignBootstrapParamsToUser(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "AssignBootstrapParamsToUser", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> RemoveBootstrapParamsForUser(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "RemoveBootstrapParamsForUser", RequestFormat.Csv, RequestMethod.Post, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> ListBootstrapParamSetsForUser(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "ListBootstrapParamSetsForUser", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetParameterSetUsers(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetParameterSetUsers", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetCurveDates and GetCurveVersions are plain Csv Get queries whose literal endpoints
        /// equal their method names, so a rename here does not change the string sent.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetCurveDates(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetCurveDates", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetCurveVersions(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetCurveVersions", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetHistoryViewColumns(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetHistoryViewColumns", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetQuoteViewColumns(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetQuoteViewColumns", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Uses nameof, so the endpoint is "GetSymbolProperties". Compare GetSymbolInformation
        /// next, which is built as a raw request instead.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbolProperties(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, nameof(GetSymbolProperties), RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Builds an AvalancheRawRequest rather than an AvalancheRequest. Its constructor takes no
        /// throwOnError argument, and the format here is Json with Get.
        /// </summary>
        public static AvalancheRawRequest<AvalancheKnownFields> GetSymbolInformation(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "GetSymbolInformation", RequestFormat.Json, RequestMethod.Get);
        }

        /// <summary>
        /// Sends "Prop.GetHolidays". The method name carries Calendar, which the endpoint lacks,
        /// while GetHolidays earlier sends the unprefixed string.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetCalendarHolidays(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetHolidays", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// This factory and the calendar and rollover factories after it are all Csv Get requests
        /// on "Prop." endpoints with throwOnError true.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetCalendars(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetCalendars", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetRolloverCalendars(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetRolloverCalendars", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetCalendarDays(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetCalendarDays", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The method name adds Calendar, but the endpoint is "Prop.GetQuotedDays".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetCalendarQuotedDays(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetQuotedDays", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetRolloverDays(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetRolloverDays", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetRolloverDaysEx differs from GetRolloverDays only in the "Ex" suffix of the endpoint
        /// string.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetRolloverDaysEx(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "Prop.GetRolloverDaysEx", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// The upload factories build AvalancheRequestWithBody, whose constructor takes a
        /// content-type string in place of a RequestMethod. Format and content type are separate
        /// arguments: this one passes Csv with "application/json" and targets "UploadData", not
        /// "UploadTable".
        /// </summary>
        public static AvalancheRequestWithBody<AvalancheKnownFields> UploadTable(this IAvalancheConnection connection)
        {
            return new AvalancheRequestWithBody<AvalancheKnownFields>(
                connection, "UploadData", RequestFormat.Csv, "application/json", throwOnError: true);
        }

        /// <summary>
        /// UploadTimeSeries and UploadSymbolProperties pass Csv with "text/csv".
        /// UploadCurveTimeSeries between them passes Json with "application/json".
        /// </summary>
        public static AvalancheRequestWithBody<AvalancheKnownFields> UploadTimeSeries(this IAvalancheConnection connection)
        {
            return new AvalancheRequestWithBody<AvalancheKnownFields>(
                connection, "UploadTimeSeries", RequestFormat.Csv, "text/csv", throwOnError: true);
        }

        public static AvalancheRequestWithBody<AvalancheKnownFields> UploadCurveTimeSeries(this IAvalancheConnection connection)
        {
            return new AvalancheRequestWithBody<AvalancheKnownFields>(
                connection, "UploadCurveTimeSeries", RequestFormat.Json, "application/json", throwOnError: true);
        }

        public static AvalancheRequestWithBody<AvalancheKnownFields> UploadSymbolProperties(this IAvalancheConnection connection)
        {
            return new AvalancheRequestWithBody<AvalancheKnownFields>(
                connection, "UploadSymbolProperties", RequestFormat.Csv, "text/csv", throwOnError: true);
        }

        /// <summary>
        /// A raw Json request whose endpoint drops the Get prefix: the method
        /// GetLatestProductVersionInfo sends "LatestProductVersionInfo".
        /// </summary>
        public static AvalancheRawRequest<AvalancheKnownFields> GetLatestProductVersionInfo(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "LatestProductVersionInfo", RequestFormat.Json, RequestMethod.Get);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetDataSets(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetDataSets", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GetSymbols uses Json rather than Csv. It and the three geo factories that follow are the
        /// only AvalancheRequest factories here that use Json, and its endpoint differs from
        /// GetSymbolsLocal, which sends "Prop.GetSymbols".
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetSymbols(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetSymbols", RequestFormat.Json, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetGeoCategories(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetGeoCategories", RequestFormat.Json, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetAllGeoCategories(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetAllGeoCategories", RequestFormat.Json, RequestMethod.Get, throwOnError: true);
        }

        public static AvalancheRequest<AvalancheKnownFields> GetGeoMetadata(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetGeoMetadata", RequestFormat.Json, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// Uses Get with Csv, like the read queries. Every call builds a separate request object,
        /// and nothing in this class keeps track of earlier heartbeats.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> ReportSessionHeartbeat(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "ReportSessionHeartbeat", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// GenerateToken, GetPublicKey, Authenticate and AuthenticateWithExpirationTest are all raw
        /// Json Get requests on endpoints prefixed with "Avalanche.", with no throwOnError
        /// argument.
        /// </summary>
        public static AvalancheRawRequest<AvalancheKnownFields> GenerateToken(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "Avalanche.GenerateToken", RequestFormat.Json, RequestMethod.Get);
        }

        public static AvalancheRawRequest<AvalancheKnownFields> GetPublicKey(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "Avalanche.GetPublicKey", RequestFormat.Json, RequestMethod.Get);
        }

        /// <summary>
        /// Like the other factories, this one takes only the connection, so any values the endpoint
        /// needs must be added by the caller on the returned request.
        /// </summary>
        public static AvalancheRawRequest<AvalancheKnownFields> Authenticate(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "Avalanche.Authenticate", RequestFormat.Json, RequestMethod.Get);
        }

        public static AvalancheRawRequest<AvalancheKnownFields> AuthenticateWithExpirationTest(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "Avalanche.AuthenticateWithExpirationTest", RequestFormat.Json, RequestMethod.Get);
        }

        /// <summary>
        /// GetDataHubUrl returns to the plain AvalancheRequest form, with Csv, Get and throwOnError
        /// true.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetDataHubUrl(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetDataHubUrl", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// A raw Json Get on the "Cdh." prefix. CreateCdhSymbol below posts to the same prefix.
        /// </summary>
        public static AvalancheRawRequest<AvalancheKnownFields> GetCdhSymbolCategories(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequest<AvalancheKnownFields>(
                connection, "Cdh.GetCategories", RequestFormat.Json, RequestMethod.Get);
        }

        /// <summary>
        /// This is one of two factories that take a body string. The body goes to the constructor
        /// unchanged together with "application/json", and this method does not check or serialize
        /// it.
        /// </summary>
        public static AvalancheRawRequestWithBody<AvalancheKnownFields> CreateCdhSymbol(this IAvalancheConnection connection, string body)
        {
            return new AvalancheRawRequestWithBody<AvalancheKnownFields>(
                connection, "Cdh.CreateSymbol", RequestFormat.Json, RequestMethod.Post, body, "application/json");
        }

        /// <summary>
        /// Typed with string instead of AvalancheKnownFields. This constructor call passes Get and
        /// the content type but no body, while StoreCurveBuilderFavorites below uses the same type
        /// with Post and a body.
        /// </summary>
        public static AvalancheRawRequestWithBody<string> GetCurveBuilderFavorites(this IAvalancheConnection connection)
        {
            return new AvalancheRawRequestWithBody<string>(
                connection, "CB.GetMySymbols", RequestFormat.Json, RequestMethod.Get, "application/json");
        }

        /// <summary>
        /// codesAsJson is forwarded unchanged as the body of a Post to "CB.PostMySymbols". This
        /// method neither builds nor validates the JSON.
        /// </summary>
        public static AvalancheRawRequestWithBody<string> StoreCurveBuilderFavorites(this IAvalancheConnection connection, string codesAsJson)
        {
            return new AvalancheRawRequestWithBody<string>(
                connection, "CB.PostMySymbols", RequestFormat.Json, RequestMethod.Post, codesAsJson, "application/json");
        }

        /// <summary>
        /// Uses Get rather than Post, as ReportSessionHeartbeat does, with Csv and throwOnError
        /// true.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> LogDataNotification(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "LogDataNotification", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }

        /// <summary>
        /// A Csv Get on "GetUserClones". The literal equals the method name, so renaming the method
        /// leaves the endpoint unchanged.
        /// </summary>
        public static AvalancheRequest<AvalancheKnownFields> GetUserClones(this IAvalancheConnection connection)
        {
            return new AvalancheRequest<AvalancheKnownFields>(
                connection, "GetUserClones", RequestFormat.Csv, RequestMethod.Get, throwOnError: true);
        }
    }
}
