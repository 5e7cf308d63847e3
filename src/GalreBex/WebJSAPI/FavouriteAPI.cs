/*
 * Toggles, adds, removes and checks favourites for the signed-in account. Each method resolves a
 * tile through App.model.GetTileByID and passes it to the account's favourites. HandleRequest
 * decides how the tile is identified before calling, and only check produces a result.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {
    public class FavouriteAPI: IJSInvokeable {


        /// <summary>
        /// tileID is typed object so it can carry either a boxed long or a UUID string; GetTileByID
        /// receives whichever one HandleRequest chose.
        /// </summary>
        public void Toggle(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            Authentication.CurrentAccount.Favourites.Toggle(tile);
        }

        public void Add(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            Authentication.CurrentAccount.Favourites.Add(tile);
        }

        public void Remove(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            Authentication.CurrentAccount.Favourites.Remove(tile);
        }

        public bool Check(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            return Authentication.CurrentAccount.Favourites.IsFavourite(tile);
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "toggle":
                    // A tileID that parses as a long wins, so "42" is passed as 42. When tileID is
                    // absent or not numeric, such as "abc", the tileUUID string is used instead,
                    // or null if that is absent too. add, remove and check follow the same rule.
                    if (long.TryParse(args["tileID"], out var toggID)) {
                        Toggle(toggID);
                    } else {
                        Toggle(args["tileUUID"]);
                    }
                    break;
                case "add":
                    if (long.TryParse(args["tileID"], out var addID)) {
                        Add(addID);
                    } else {
                        Add(args["tileUUID"]);
                    }
                    break;
                case "remove":
                    if (long.TryParse(args["tileID"], out var remID)) {
                        Remove(remID);
                    } else {
                        Remove(args["tileUUID"]);
                    }
                    break;
                case "check":
                    if (long.TryParse(args["tileID"], out var checkID)) {
                        result = Check(checkID).ToJSResult();
                    } else {
                        result = Check(args["tileUUID"]).ToJSResult();
                    }
                    break;
                default:
                    throw new MissingMemberException("FavouriteAPI does not contain member: " + next);
            }
            return Task.FromResult(result);
        }
    }
}
