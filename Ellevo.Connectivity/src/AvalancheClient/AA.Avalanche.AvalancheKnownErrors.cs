using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Connectivity.AvalancheClient
{
    public static class AvalancheKnownErrors
    {
        // To be used in conjunction with AvalancheException
        // Most known error codes recognized by the server can be found here: Mafs.Util.MvErrorCode.cs
        // Note that known error codes are more granular by operation; for instance, an insufficient privileges error, while common 
        //       does not always carry the same meaning in the context of different Avalanche operations
        // There are additional error codes for some Avalanche operations generally associated with syntax validation
        // This list currently has error codes relevant to a couple selected operations

        // Common error codes

        // One would be required to log in as a super user in order to request insufficient privileges on public files
        const int InsufficientPrivilege = 50002; // Mv_CreateNodeSymbol Mv_RemoveNodeSymbol Mv_TreeEditNodeSymbol

        // CreateMarketScript error codes 
        public static class CreateMarketScript
        {
            public const int InsufficientPrivilege = 50002;
            public const int InvalidMarketScriptVisibility = 50004;
            public const int MarketScriptAlreadyExists = 50005;
            public const int VisibilityMismatch = 50006; // Net-2332, visibility mismatch when message protocol version is 3 or below
            public const int LoginMismatch = 50007; // Net-2298, login mismatch when saving as public, from message protocol version 4 and up
            // Syntax validation
            public const int InvalidMarketScriptName = 50012;
        }

        public static class EditMarketScript
        {
            public const int InsufficientPrivilege = 50002;
            public const int InvalidMarketScriptVisibility = 50004;
        }

        // CreateTask error codes
        public static class CreateTask
        {
            public const int InsufficientPrivilege = 50002;
            public const int SymbolAlreadyExists = 50021;
            public const int TaskAlreadyExists = 50022;
        }

        // EditTask error codes
        public static class EditTask
        {
            public const int InsufficientPrivilege = 50002;
            public const int TaskDoesNotExist = 50018;
            public const int SymbolDoesNotExist = 50011;
        }

        // DeleteTask error codes
        public static class DeleteTask
        {
            public const int InsufficientPrivilege = 50002;
            public const int TaskDoesNotExist = 50018;
            public const int SymbolDoesNotExist = 50011;
        }

        public static bool TaskExists(int? errorCode)
        {
            switch (errorCode)
            {
                case CreateTask.SymbolAlreadyExists:
                case CreateTask.TaskAlreadyExists: return true;
                default: return false;
            }
        }

        public static bool MarketScriptExists(int? errorCode)
        {
            switch (errorCode)
            {
                case CreateMarketScript.MarketScriptAlreadyExists: return true;
                default: return false;
            }
        }
    }
}
