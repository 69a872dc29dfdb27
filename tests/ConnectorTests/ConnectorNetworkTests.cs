using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace ConnectorTests
{
    /// <summary>
    /// ConnectorNetwork's start, with the AccessKey file it reads beside the exe.
    /// </summary>
    public class ConnectorNetworkTests
    {
        [Fact]
        public async Task ShortAccessKeyEndsTheProgramWithoutAnException()
        {
            var accKeyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccessKey");
            File.WriteAllText(accKeyPath, "short");
            try
            {
                var main = typeof(ConnectorNetwork.ConnectorNetwork).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                await (Task)main.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                File.Delete(accKeyPath);
            }
        }
    }
}
