/*
 * Checks the two mail-memory knowledge parsers. The plan parser reads an action, learning names
 * and an evidence digest. The update parser reads an action and learning upserts, and fails when
 * an upsert lacks a field.
 */
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class CoreMailMemoryKnowledgeTests
    {
        [Fact]
        public void Plan_ContinueReadsNamesAndDigest()
        {
            // "Continue" is accepted despite its capital. The names "acme", "ACME" and " " reduce
            // to one "acme": the blank entry is dropped and the case-insensitive duplicate keeps
            // the first spelling.
            var result = new MailMemoryKnowledgePlanResponseParser().Parse("{\"action\":\"Continue\",\"reason\":\"new facts\",\"read_learning_names\":[\"acme\",\"ACME\",\" \"],\"evidence_digest\":\"Acme renewed on 2 June.\"}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(MailMemoryKnowledgePlanAction.Continue, result.Value.Action);
            Assert.Equal("acme", Assert.Single(result.Value.ReadLearningNames));
            Assert.Equal("Acme renewed on 2 June.", result.Value.EvidenceDigest);
        }

        /// <summary>
        /// Continue needs an evidence digest, and finalize is not accepted as a plan action, so
        /// both inputs fail.
        /// </summary>
        [Theory]
        [InlineData("{\"action\":\"continue\",\"reason\":\"x\"}")]
        [InlineData("{\"action\":\"finalize\",\"reason\":\"x\"}")]
        public void Plan_ContinueWithoutDigestOrUnknownActionFails(string raw)
        {
            Assert.False(new MailMemoryKnowledgePlanResponseParser().Parse(raw).Success);
        }

        [Fact]
        public void Update_FinalizeReadsUpserts()
        {
            var result = new MailMemoryKnowledgeUpdateResponseParser().Parse("{\"action\":\"finalize\",\"reason\":\"r\",\"learning_upserts\":[{\"name\":\"acme\",\"display_name\":\"Acme\",\"summary_text\":\"s\",\"prompt_context_text\":\"p\",\"detail_text\":\"d\"}]}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(MailMemoryKnowledgeUpdateAction.Finalize, result.Value.Action);
            Assert.Equal("Acme", Assert.Single(result.Value.LearningUpserts).DisplayName);
        }

        [Fact]
        public void Update_UpsertMissingAFieldFails()
        {
            // The upsert lacks both prompt_context_text and detail_text; the error must at least
            // name detail_text.
            var result = new MailMemoryKnowledgeUpdateResponseParser().Parse("{\"action\":\"continue\",\"learning_upserts\":[{\"name\":\"acme\",\"display_name\":\"Acme\",\"summary_text\":\"s\"}]}");

            Assert.False(result.Success);
            Assert.Contains("detail_text", result.ErrorMessage);
        }
    }
}
