/*
 * Turns script text into named clauses by matching the tokens of each line against rules. A
 * ClauseCompiler keeps ClauseRules in the order they were added; each ClauseRule has one TokenRule
 * per token position, and a TokenRule accepts a token by type conversion plus an optional
 * predicate. Compile splits the script into lines and tokens, takes the first ClauseRule that
 * accepts a line's whole token list and records a Clause carrying that rule's name and the tokens,
 * or else an error naming the line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Compiler_Functions
{
    public class TokenRule
    {
        readonly Type type;
        readonly Func<string, bool> predicate;

        public TokenRule(Type type, Func<string, bool> predicate)
        {
            this.type = type;
            this.predicate = predicate;
        }

        // A token passes when its text converts to the type and the predicate, if any, accepts it.
        public bool Matches(string token)
        {
            try
            {
                // Only whether the conversion throws matters; for an int rule "3" passes and "x"
                // fails, while a string rule lets any token through.
                Convert.ChangeType(token, type);
            }
            catch (Exception)
            {
                return false;
            }

            return predicate == null || predicate(token);
        }
    }

    public class ClauseRule
    {
        readonly List<TokenRule> tokenRules = new List<TokenRule>();

        public ClauseRule(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void AddTokenRule(TokenRule rule)
        {
            tokenRules.Add(rule);
        }

        public bool Matches(List<string> tokens)
        {
            // Counts must be equal and every position must pass, so a rule never matches a line
            // with more or fewer tokens than it has rules.
            return tokens.Count == tokenRules.Count && tokens.Zip(tokenRules, (token, rule) => rule.Matches(token)).All(x => x);
        }
    }

    public class Clause
    {
        public Clause(string name, List<string> tokens)
        {
            Name = name;
            Tokens = tokens;
        }

        public string Name { get; }

        // Every token of the line, keyword included.
        public List<string> Tokens { get; }
    }

    public class ClauseCompiler
    {
        readonly bool stopOnError;
        readonly List<ClauseRule> clauseRules = new List<ClauseRule>();

        public ClauseCompiler(bool stopOnError)
        {
            this.stopOnError = stopOnError;
        }

        public void AddClauseRule(ClauseRule rule)
        {
            clauseRules.Add(rule);
        }

        // One clause a line, each from the first rule that matches it. White space separates
        // tokens; text in double quotes is one token, without the quotes.
        public List<Clause> Compile(string script, out List<string> errors)
        {
            var clauses = new List<Clause>();
            errors = new List<string>();
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, but the token pattern
            // treats it as white space, so it never ends up in a token.
            var lines = script.Split('\n');

            for (var i = 0; i < lines.Length; i++)
            {
                // For replace "-" with "" for DWG_NO this gives replace, -, with, an empty token,
                // for and DWG_NO; a quote with no closing mate falls to \S+ and stays part of its
                // token.
                var tokens = Regex.Matches(lines[i], "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();

                if (tokens.Count == 0)
                {
                    continue;
                }

                var rule = clauseRules.FirstOrDefault(x => x.Matches(tokens));

                if (rule == null)
                {
                    // Line numbers count from 1.
                    errors.Add(string.Format("line {0}: {1} matches no clause", i + 1, lines[i].Trim()));
                }
                else
                {
                    clauses.Add(new Clause(rule.Name, tokens));
                }
            }

            // With stopOnError a single bad line empties the result, so the caller runs nothing,
            // though the errors are still returned.
            return stopOnError && errors.Count > 0 ? new List<Clause>() : clauses;
        }
    }
}
