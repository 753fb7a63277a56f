/*
 * Turns a character inventory view and an optional service error code into one display record for
 * the Arcade reward panel. Build checks in a fixed order: first the two ticket codes, then any
 * other non-blank error code, then a missing or unusable view, and only then totals Solar Plasma.
 * The first check that matches returns at once, so a view that is passed in alongside an error
 * code is never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORREDOR.Economy.Continuity{
    [Serializable]public sealed class ArcadeContinuityInventoryDisplay{
        public const string StateSessionRefreshRequired="session_refresh_required",StateTemporarilyUnavailable="temporarily_unavailable";
        public string State,Title,Detail;
        public long SolarPlasmaUnits;public long ProjectionVersion;
        /// <summary>
        /// IsSimulationOnly defaults to true, so the error and waiting displays, which never set
        /// it, still report simulation-only.
        /// </summary>
        public bool IsAvailable;public bool IsRealTokenBacked;public bool IsSimulationOnly=true;
    }
    public static class ArcadeContinuityInventoryPresentation{
        public const string SolarPlasmaAssetId="nanores.solar-plasma.raw-simulation.v1";
        public static ArcadeContinuityInventoryDisplay Build(ArcadePlatformCharacterInventoryView view,string errorCode=null){
            // The ticket codes are compared exactly as given, with no trimming or case change. A
            // padded or lower-case variant falls through to the generic unavailable branch below.
            if(errorCode == "INVENTORY_TICKET_EXPIRED" || errorCode == "INVENTORY_TICKET_INVALID") return new ArcadeContinuityInventoryDisplay{
                State=ArcadeContinuityInventoryDisplay.StateSessionRefreshRequired,
                Title="Reconnect Arcade rewards",
                Detail="Your read-only reward session expired. Reconnect to refresh the inventory view; no reward was lost.",
                IsAvailable=false
            };
            // Null, empty or whitespace codes are not treated as errors and continue on to the
            // view checks.
            if(!string.IsNullOrWhiteSpace(errorCode)) return new ArcadeContinuityInventoryDisplay{
                State=ArcadeContinuityInventoryDisplay.StateTemporarilyUnavailable,
                Title="Arcade rewards temporarily unavailable",
                Detail="Your account rewards remain safe. The inventory service could not be reached; try again shortly.",
                IsAvailable=false
            };
            // A view that is missing, not Ok, or has no character reference produces a waiting
            // state with zero units.
            if(view==null || !view.Ok || string.IsNullOrWhiteSpace(view.CharacterRef))
                return new ArcadeContinuityInventoryDisplay{State="waiting_for_character",Title="Connecting your Arcade rewards",Detail="Enter the world with your character to finish loading Arcade rewards.",IsAvailable=false};
            // A null Assets list counts as empty, and null entries are skipped. A grant that
            // matches on role, on asset id, or on both is counted once. For example, grants of 30
            // and 20 Solar Plasma plus 5 of another commodity give a total of 50.
            long total=(view.Assets??new List<ArcadePlatformRewardGrant>()).Where(item=>item!=null && (item.CommodityRole=="solar_plasma_raw"||item.AssetId==SolarPlasmaAssetId)).Sum(item=>item.Units);
            // Whether the reward counts as applied depends only on the projection version, not on
            // the total. With version 0 and 50 units, the state is waiting_for_reward, yet
            // SolarPlasmaUnits still carries 50.
            bool applied=view.ProjectionVersion>0;
            return new ArcadeContinuityInventoryDisplay{
                State=applied?"available_in_mmo":"waiting_for_reward",
                Title=applied?"Arcade reward available":"No applied Arcade reward yet",
                Detail=applied?$"{total} {(view.SimulationOnly?"simulated":"account-backed")} Solar Plasma is available on this character.":"Win an eligible Arcade challenge to extract Solar Plasma for this account.",
                SolarPlasmaUnits=total,ProjectionVersion=view.ProjectionVersion,IsAvailable=applied,
                IsSimulationOnly=view.SimulationOnly,IsRealTokenBacked=view.RealTokenBacked
            };
        }
    }
}
