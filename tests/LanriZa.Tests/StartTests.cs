using System.Net;
using Xunit;

namespace LanriZa.Tests
{
    public class StartTests
    {
        [Fact]
        public void DiagnosticsAnswersThroughTheProgramsConfiguration()
        {
            var response = TestServer.Anonymous().GetAsync("api/Diagnostics/Test").Result;
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
    }
}
