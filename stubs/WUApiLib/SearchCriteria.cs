// Stand-in for Windows' Update Agent API (WUApiLib): the agent's search-criteria language.
// A criterion is Name=Value; Type and UpdateID also take !=, CategoryIDs takes "contains".
// Criteria are joined with "and" (binds tighter) and "or", in any case, and grouped with
// parentheses. Names: Type ('Software', 'Driver'), DeploymentAction ('Installation',
// 'Uninstallation', 'Detection', 'OptionalInstallation', 'None'), IsInstalled, IsHidden,
// IsAssigned, BrowseOnly, AutoSelectOnWebSites (0 or 1), UpdateID ('id'), RevisionNumber (n),
// CategoryIDs contains 'id' (one of the update's categories or of their parents). As with the
// agent, each alternative of the top-level "or" that names no DeploymentAction asks for
// DeploymentAction='Installation'. Anything else fails with WU_E_INVALID_CRITERIA (0x80240032).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WUApiLib
{
    /// <summary>
    /// A recursive-descent reader of search criteria.
    /// </summary>
    internal class SearchCriteria
    {
        private static readonly Regex TokenPattern = new Regex(
            @"\G\s*(?:(?<symbol>\(|\)|!=|=)|'(?<text>[^']*)'|(?<number>-?\d+)|(?<word>[A-Za-z]+))");

        private readonly List<(string Kind, string Value)> _tokens;
        private int _position;
        private int _deploymentActionCount;

        private SearchCriteria(List<(string Kind, string Value)> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Reads the criteria into a test of an update.
        /// </summary>
        internal static Func<Update, bool> Parse(string criteria)
        {
            var tokens = new List<(string Kind, string Value)>();
            var position = 0;
            criteria = criteria ?? string.Empty;
            for (var match = TokenPattern.Match(criteria); match.Success && match.Length > 0; match = TokenPattern.Match(criteria, position))
            {
                var kind = new[] { "symbol", "text", "number", "word" }.First(k => match.Groups[k].Success);
                tokens.Add((kind, match.Groups[kind].Value));
                position = match.Index + match.Length;
            }
            Require(criteria.Substring(position).Trim().Length == 0);

            var parser = new SearchCriteria(tokens);
            var test = parser.Or(true);
            Require(parser._position == tokens.Count);
            return test;
        }

        private Func<Update, bool> Or(bool topLevel)
        {
            var alternatives = new List<Func<Update, bool>>();
            do
            {
                var namedBefore = _deploymentActionCount;
                var alternative = And();
                if (topLevel && _deploymentActionCount == namedBefore)
                {
                    var inner = alternative;
                    alternative = u => u.DeploymentAction == DeploymentAction.daInstallation && inner(u);
                }
                alternatives.Add(alternative);
            }
            while (Accept("word", "or"));
            return u => alternatives.Any(a => a(u));
        }

        private Func<Update, bool> And()
        {
            var parts = new List<Func<Update, bool>> { Primary() };
            while (Accept("word", "and"))
            {
                parts.Add(Primary());
            }
            return u => parts.All(p => p(u));
        }

        private Func<Update, bool> Primary()
        {
            if (Accept("symbol", "("))
            {
                var inner = Or(false);
                Require(Accept("symbol", ")"));
                return inner;
            }
            var name = Take("word").ToLowerInvariant();
            var op = Accept("word", "contains") ? "contains" : Take("symbol");
            Require(_position < _tokens.Count);
            var (kind, value) = _tokens[_position++];
            return Criterion(name, op, kind, value);
        }

        private Func<Update, bool> Criterion(string name, string op, string kind, string value)
        {
            var equal = op == "=";
            switch (name)
            {
                case "type":
                    Require(op != "contains" && kind == "text");
                    var type = Named<UpdateType>("ut", value);
                    return u => (u.Type == type) == equal;
                case "deploymentaction":
                    Require(equal && kind == "text");
                    _deploymentActionCount++;
                    var action = Named<DeploymentAction>("da", value);
                    return u => u.DeploymentAction == action;
                case "updateid":
                    Require(op != "contains" && kind == "text");
                    return u => string.Equals(u.Identity.UpdateID, value, StringComparison.OrdinalIgnoreCase) == equal;
                case "revisionnumber":
                    Require(equal && kind == "number");
                    var revision = int.Parse(value);
                    return u => u.Identity.RevisionNumber == revision;
                case "categoryids":
                    Require(op == "contains" && kind == "text");
                    return u => u.BelongsTo(value);
                case "isinstalled":
                    return Flag(op, kind, value, u => u.IsInstalled);
                case "ishidden":
                    return Flag(op, kind, value, u => u.IsHidden);
                case "isassigned":
                    return Flag(op, kind, value, u => u.IsAssigned);
                case "browseonly":
                    return Flag(op, kind, value, u => u.BrowseOnly);
                case "autoselectonwebsites":
                    return Flag(op, kind, value, u => u.AutoSelectOnWebSites);
                default:
                    // Names the real agent also accepts, such as IsPresent and RebootRequired, end
                    // up here and fail with the invalid-criteria error in this stub, while
                    // Windows' Update Agent evaluates them.
                    throw WuaErrors.Create(WuaErrors.InvalidCriteria);
            }
        }

        private static Func<Update, bool> Flag(string op, string kind, string value, Func<Update, bool> property)
        {
            Require(op == "=" && kind == "number" && (value == "0" || value == "1"));
            var wanted = value == "1";
            return u => property(u) == wanted;
        }

        private static T Named<T>(string prefix, string value) where T : struct
        {
            Require(Enum.TryParse(prefix + value, true, out T result));
            return result;
        }

        private bool Accept(string kind, string value)
        {
            if (_position < _tokens.Count && _tokens[_position].Kind == kind
                && string.Equals(_tokens[_position].Value, value, StringComparison.OrdinalIgnoreCase))
            {
                _position++;
                return true;
            }
            return false;
        }

        private string Take(string kind)
        {
            Require(_position < _tokens.Count && _tokens[_position].Kind == kind);
            return _tokens[_position++].Value;
        }

        private static void Require(bool condition)
        {
            if (!condition)
            {
                throw WuaErrors.Create(WuaErrors.InvalidCriteria);
            }
        }
    }
}
