/*
 * Checks the appointment and task draft parsers on model JSON: which fields stay as text, which
 * become numbers or enums, and that prose input fails.
 */
using Skipper.Agent.Core;
using Xunit;

namespace SkipperAgent.Tests
{
    public class CoreDraftParserTests
    {
        [Fact]
        public void Appointment_KeepsOffsetsRawAndNormalizesEnumsAndAttendees()
        {
            // The offset keeps its original string and "45" as text becomes 45. "after-noon" and
            // "FLEXIBLE" still match their enum values, and a start time gives ExactTime
            // precision. The attendee list is trimmed, lowercased and loses its empty entry.
            var result = AppointmentDraftParser.Parse("{\"Subject\":\"Review\",\"StartDateTimeOffset\":\"2025-06-02T14:00:00+02:00\",\"DurationMinutes\":\"45\",\"PartOfDay\":\"after-noon\",\"TimeFlexibility\":\"FLEXIBLE\",\"AttendeeEmailAddresses\":[\" Anna@Example.com \",\"\"]}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("2025-06-02T14:00:00+02:00", result.Value.StartDateTimeOffset);
            Assert.Equal(45, result.Value.DurationMinutes);
            Assert.Equal(AppointmentPartOfDay.Afternoon, result.Value.PartOfDay);
            Assert.Equal(AppointmentTimeFlexibility.Flexible, result.Value.TimeFlexibility);
            Assert.Equal(AppointmentTimingPrecision.ExactTime, result.Value.TimingPrecision);
            Assert.Equal("anna@example.com", Assert.Single(result.Value.AttendeeEmailAddresses));
        }

        [Fact]
        public void Appointment_WithoutStartHasNoTimingPrecision()
        {
            // With only a subject there is no start, so TimingPrecision is None.
            var result = AppointmentDraftParser.Parse("{\"Subject\":\"Lunch\"}");

            Assert.True(result.Success);
            Assert.Equal(AppointmentTimingPrecision.None, result.Value.TimingPrecision);
        }

        [Fact]
        public void Task_KeepsDueDateTextAndDropsNonStringFields()
        {
            // Importance is a number, not a string, so it comes back null while the due date
            // string is kept verbatim.
            var result = TaskDraftParser.Parse("{\"Subject\":\"Send report\",\"DueDateTimeOffset\":\"2025-06-03T17:00:00+02:00\",\"Importance\":2}");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("2025-06-03T17:00:00+02:00", result.Value.DueDateTimeOffset);
            Assert.Null(result.Value.Importance);
        }

        [Fact]
        public void Task_InvalidJsonFails()
        {
            Assert.False(TaskDraftParser.Parse("Sure, here is the task").Success);
        }
    }
}
