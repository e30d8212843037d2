using System.Data.SQLite;
using System.Threading.Tasks;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Transcript reads and writes the pane makes by row id.
    /// </summary>
    internal static class TranscriptEventRepositoryExtensions
    {
        public static Task<TranscriptEventRecord> GetOrLoadByIdAsync(this TranscriptEventRepository repository, long transcriptEventId)
        {
            return Task.Run(() => repository.ReadById(transcriptEventId));
        }

        /// <summary>
        /// Replaces the stored payload of an existing row, so a replay shows the item as it is now.
        /// </summary>
        public static Task UpsertContentJsonAsync(this TranscriptEventRepository repository, long transcriptEventId, string contentJson)
        {
            return Task.Run(() =>
            {
                var builder = new SQLiteConnectionStringBuilder { DataSource = API.DatabasePath, Version = 3, DefaultTimeout = 15 };
                using (var connection = new SQLiteConnection(builder.ToString()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE TranscriptEvent SET PayloadJson = @PayloadJson WHERE TranscriptEventId = @TranscriptEventId;";
                        command.Parameters.AddWithValue("@PayloadJson", (object)contentJson ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("@TranscriptEventId", transcriptEventId);
                        command.ExecuteNonQuery();
                    }
                }
            });
        }
    }
}
