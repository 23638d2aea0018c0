/*
 * Round-trips the sample agent.xml, copied next to the test binaries, through the string, byte and
 * file forms of ConfigurationUtility. Each result is judged by its encoded text.
 */
using System;
using System.IO;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {

    public class ConfigurationUtilityTests {

        [Fact]
        public void theSampleConfigurationComesBackEqualThroughEveryForm() {
            ConfigurationUtility utility = new ConfigurationUtility();
            Configuration sample = utility.decodeFile(Path.Combine(AppContext.BaseDirectory, "agent.xml"));
            // These values pin the sample's content, so the round trips below cannot pass on an
            // empty configuration.
            Assert.Equal("localhost", sample.brokerAddress);
            Assert.Equal(10, sample.Heartbeat.seconds);
            Assert.Equal(EncodingType.NONE, sample.passwordEncoding);

            string text = utility.encode(sample);
            // Comparing encoded text lets Configuration do without equality of its own; any field
            // lost on decode shows as changed text.
            Assert.Equal(text, utility.encode(utility.decode(text)));
            Assert.Equal(text, utility.encode(utility.decode(utility.encodeBytes(sample))));

            string file = Path.GetTempFileName();
            utility.encodeFile(sample, file);
            Assert.Equal(text, utility.encode(utility.decodeFile(file)));
            File.Delete(file);
        }
    }
}
