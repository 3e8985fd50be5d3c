/*
 * Classifies Facebook URLs, extracts ids from them and builds URLs for several views. Post URLs
 * are recognised in four formats, tried in order: a /permalink/ path, a view=permalink query,
 * /permalink.php, and a /posts/ path. A page id comes from the path only after the URL is ruled
 * out as a post, group or search. IsUrlOfOnePage and IsUrlOfUserProfile turn exceptions into
 * false; most other checks parse with Uri, so a relative or malformed URL throws.
 */
using System;
using System.Linq;
using System.Net;

namespace Utilities.Facebook
{
    public static class UrlHelper
    {
        public static string GetUrlOfBasicView(string url)
        {
            return url.ToLower().Replace("//www.", "//mbasic.");
        }
        public static bool IsUrlOfOnePost(string url)
        {
            // The shared out variable is ignored; only the combined boolean matters.
            return
                IsUrlOfOnePostFormat1(url, out string id) ||
                IsUrlOfOnePostFormat2(url, out id) ||
                IsUrlOfOnePostFormat3(url, out id) ||
                IsUrlOfOnePostFormat4(url, out id);
        }
        public static string GetIdOfPostFromUrl(string url)
        {
            if (IsUrlOfOnePostFormat1(url, out string id)) return id;
            if (IsUrlOfOnePostFormat2(url, out id)) return id;
            if (IsUrlOfOnePostFormat3(url, out id)) return id;
            if (IsUrlOfOnePostFormat4(url, out id)) return id;
            throw new Exception("url is not a post");
        }

        private static bool IsUrlOfOnePostFormat1(string url, out string id)
        {
            id = "";
            var uri = new Uri(url);
            var path = uri.AbsolutePath;
            if (!path.ToLower().Contains("/permalink/"))
                return false;
            // The id is what follows /permalink/, cut at the next slash. For example,
            // /groups/1/permalink/456/ gives 456/ and then 456.
            var idOfPost = path.Substring(path.IndexOf("/permalink/") + "/permalink/".Length);
            if (idOfPost.Length == 0) 
                return false;
            if (idOfPost.StartsWith("?"))
                return false;
            var slash = idOfPost.IndexOf('/');
            if (slash >= 0)
                idOfPost = idOfPost.Substring(0, slash);
            id = idOfPost;
            return true;
        }

        private static bool IsUrlOfOnePostFormat2(string url, out string id)
        {
            id = "";

            var uri = new Uri(url);
            var queries = uri.Query.TrimStart('?').Split('&');
            // Requires an exact view=permalink pair. The id is then the first id= value, or null
            // if there is none, and the method still returns true.
            if (!Array.Exists(queries, q =>
             {
                 var tokens = q.Split('=');
                 return tokens.Length == 2 && tokens[0] == "view" && tokens[1] == "permalink";
             }))
                return false;

            id = queries.Select(q =>
             {
                 var tokens = q.Split('=');
                 return tokens.Length == 2 && tokens[0] == "id" ? tokens[1] : null;
             }).FirstOrDefault(v => v != null);
            return true;
        }

        private static bool IsUrlOfOnePostFormat3(string url, out string id)
        {
            id = "";

            var uri = new Uri(url);
            // Matches only the exact path /permalink.php and returns true even when no id
            // parameter exists, which leaves id null.
            if (uri.AbsolutePath.ToLower() != "/permalink.php")
                return false;
            var queries = uri.Query.TrimStart('?').Split('&');
            id = queries.Select(q =>
            {
                var tokens = q.Split('=');
                return tokens.Length == 2 && tokens[0] == "id" ? tokens[1] : null;
            }).FirstOrDefault(v => v != null);
            return true;
        }

        private static bool IsUrlOfOnePostFormat4(string url, out string id)
        {
            id = "";

            var uri = new Uri(url);
            if (!uri.AbsolutePath.ToLower().Contains("/posts/"))
                return false;
            var idx = url.ToLower().IndexOf("/posts/") + "/posts/".Length;
            id = url.Substring(idx);
            id = id.Split("/?".ToCharArray()).First();
            return true;
        }

        public static bool IsUrlOfOnePhoto(string url)
        {
            var uri = new Uri(url);
            return uri.AbsolutePath.ToLower().Contains("/photos/");
        }
        public static bool IsUrlOfOneVideo(string url)
        {
            var uri = new Uri(url);
            return uri.AbsolutePath.ToLower().Contains("/videos/");
        }

        public static bool IsUrlOfOneGroup(string url)
        {
            var uri = new Uri(url);
            var path = uri.AbsolutePath;
            if (!path.ToLower().Contains("/groups/"))
                return false;

            // Needs only some text after /groups/. No particular segment is checked.
            var id = path.Substring(path.IndexOf("/groups/") + "/groups/".Length);
            if (id.Length == 0)
                return false;
            if (id.StartsWith("?"))
                return false;

            return true;
        }

        public static string GetIdOfGroupFromUrl(string url)
        {
            var headerEndIdx = url.IndexOf("://");
            if (headerEndIdx >= 0)
                url = url.Substring(headerEndIdx + 3);
            return url.Split('/')[2];
        }

        public static string GetUrlOfMView(string url)
        {
            return url.ToLower().Replace("//www.", "//m.");
        }


        public static bool IsUrlOfSearchResult(string url)
        {
            var uri = new Uri(url);
            return uri.AbsolutePath.ToLower().StartsWith("/search/");
        }

        public static bool IsUrlOfOnePage(string url)
        {
            try
            {
                // Any exception, including one from Uri parsing or from the page-id checks, yields
                // false.
                return !string.IsNullOrEmpty(GetIdOfPageFromUrl(url));
            }
            catch
            {
                return false;
            }
        }
        public static string GetIdOfPageFromUrl(string url)
        {            
            if (IsUrlOfOnePost(url) || IsUrlOfOneGroup(url) || IsUrlOfSearchResult(url))
                throw new Exception("url is not a page");

            var uri = new Uri(url);
            var path = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (path.Length < 1)
                throw new Exception("url is not a page");

            // For /pg/<name>/... the second segment is returned, so /pg/Foo/about gives Foo.
            // Otherwise the first segment is returned, so /Foo/about gives Foo, with case kept.
            if (path[0] == "pg")
                return path[1];

            return path[0];
        }

        public static bool IsUrlOfUserProfile(string url)
        {
            try
            {
                GetIdOfUserFromProfileUrl(url);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static string GetIdOfUserFromProfileUrl(string profileUrl)
        {
            if (profileUrl.Contains("/profile.php?"))
            {
                var queries = profileUrl.Substring(profileUrl.IndexOf('?') + 1).Split('&');
                foreach (var q in queries)
                {
                    var keyValue = q.Split('=');
                    if (keyValue[0] == "id")
                        return keyValue[1];
                }
            }
            else
            {
                var uri = new Uri(profileUrl);
                return uri.AbsolutePath.TrimStart('/').TrimEnd('/').Split('/').First();
            }
            throw new FormatException("unknown format of profile url");
        }

        public static string GetUrlOfPostsOfGroupInChronologicalOrder(string groupId)
        {
            return $"https://www.facebook.com/groups/{groupId}/?sorting_setting=CHRONOLOGICAL";
        }
        public static string GetUrlOfPostsOfGroupMatchingToWord(string groupId,string word)
        {
            return $"https://www.facebook.com/groups/{groupId}/search?query={Uri.EscapeUriString(word)}";
        }

        public static string GetIdOfCommentFromUrl(string commentUrl)
        {
            var uri = new Uri(commentUrl);
            var queries = uri.Query.TrimStart('?').Split('&');
            foreach (var q in queries)
            {
                var nv = q.Split('=');
                // Both name and value are URL-decoded. A pair with more than one '=' is skipped.
                if (nv.Length == 2 &&
                    WebUtility.UrlDecode(nv[0]) == "comment_id")
                    return WebUtility.UrlDecode(nv[1]);
            }
            throw new Exception("not a valid comment url format");
        }

        public static bool IsWWWView(string url)
        {
            // These two checks are case-sensitive substring tests on the raw string.
            return url.Contains("//www.facebook.com");
        }
        public static bool IsMBasicView(string url)
        {
            return url.Contains("//mbasic.facebook.com");
        }

        public static string GetMemberListOfGroupInMBasicView(string groupId)
        {
            // start=0 asks for the first batch of the list of non-friend, non-admin members.
            return $"https://mbasic.facebook.com/browse/group/members/?id={groupId}&start=0&listType=list_nonfriend_nonadmin";
        }
        public static string GetMemberListOfGroup(string groupId)
        {
            return $"https://www.facebook.com/groups/{groupId}/members/";
        }


        public static string GetUrlOfFriendsOfUser(string userId)
        {
            return $"https://www.facebook.com/{userId}?v=friends";
        }

        public static string GetUrlOfLikerOfPage(string pageId)
        {
            return $"https://www.facebook.com/search/str/{pageId}/likers/intersect";
        }
    }
}
