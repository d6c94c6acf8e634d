// Stand-in for SQL Server, which cannot run here: no database, no tables, no SQL is run. It
// records every command that the stand-in provider receives, in order, and answers it from what a
// test or the example registered before the call, keyed by a piece of the command text. A
// command with no answer gets an empty result.
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServerStandIn
{
    public static class StandInServer
    {
        /// <summary>
        /// The providerName that chooses the stand-in in a connectionStrings entry.
        /// </summary>
        public const string ProviderName = "SqlServerStandIn";

        private static readonly Dictionary<string, Answer> answers = new Dictionary<string, Answer>(StringComparer.OrdinalIgnoreCase);
        private static int connections;

        /// <summary>
        /// Every command received so far, in order.
        /// </summary>
        public static List<SentCommand> Sent { get; } = new List<SentCommand>();

        /// <summary>
        /// Result tables for readers and adapters; several tables give several result sets.
        /// </summary>
        public static void AnswerTables(string textPiece, params DataTable[] tables)
        {
            AnswerFor(textPiece).Tables = tables;
        }

        public static void AnswerScalar(string textPiece, object value)
        {
            AnswerFor(textPiece).Scalar = value;
        }

        public static void AnswerOutput(string textPiece, string parameterName, object value)
        {
            AnswerFor(textPiece).Outputs[parameterName.TrimStart('@')] = value;
        }

        /// <summary>
        /// Forgets the answers and the commands sent.
        /// </summary>
        public static void Reset()
        {
            answers.Clear();
            Sent.Clear();
        }

        internal static int NextConnectionId()
        {
            return ++connections;
        }

        /// <summary>
        /// Records the command and gives its answer: the registered answer with the longest
        /// piece that the command text holds, or an empty one. Output parameters take the
        /// answer's values.
        /// </summary>
        internal static Answer Receive(StandInCommand command)
        {
            if (command.Connection == null || command.Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open connection.");
            SentCommand sent = new SentCommand(command);
            Sent.Add(sent);

            Answer answer = new Answer();
            string found = null;
            foreach (string piece in answers.Keys)
            {
                if (sent.Text.IndexOf(piece, StringComparison.OrdinalIgnoreCase) >= 0 && (found == null || piece.Length > found.Length))
                    found = piece;
            }
            if (found != null) answer = answers[found];
            foreach (System.Data.Common.DbParameter parameter in command.Parameters)
            {
                object value;
                if (parameter.Direction != ParameterDirection.Input)
                    parameter.Value = answer.Outputs.TryGetValue(parameter.ParameterName.TrimStart('@'), out value) ? value : DBNull.Value;
            }
            return answer;
        }

        private static Answer AnswerFor(string textPiece)
        {
            Answer answer;
            if (!answers.TryGetValue(textPiece, out answer))
            {
                answer = new Answer();
                answers.Add(textPiece, answer);
            }
            return answer;
        }

        internal class Answer
        {
            public DataTable[] Tables = new DataTable[0];
            public object Scalar;
            public readonly Dictionary<string, object> Outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One command as the stand-in received it, with the parameter values it carried then.
    /// </summary>
    public class SentCommand
    {
        internal SentCommand(StandInCommand command)
        {
            Text = command.CommandText ?? string.Empty;
            CommandType = command.CommandType;
            Connection = ((StandInConnection)command.Connection).Id;
            foreach (System.Data.Common.DbParameter parameter in command.Parameters)
            {
                Parameters.Add(new KeyValuePair<string, object>(parameter.ParameterName, parameter.Value));
            }
        }

        public string Text { get; }
        public CommandType CommandType { get; }

        /// <summary>
        /// Which connection it ran on: connections are numbered as they are created.
        /// </summary>
        public int Connection { get; }

        public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// The value of the named parameter, the name given with or without "@".
        /// </summary>
        public object Value(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0) throw new KeyNotFoundException(parameterName);
            return Parameters[index].Value;
        }

        public bool Has(string parameterName)
        {
            return IndexOf(parameterName) >= 0;
        }

        private int IndexOf(string parameterName)
        {
            return Parameters.FindIndex(p => string.Equals(p.Key.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }
    }
}
