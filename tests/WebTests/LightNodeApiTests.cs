using System;
using System.Net;
using System.Threading.Tasks;
using LightNode.Formatter;
using LightNode.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;
using Xunit;

namespace WebTests
{
    // TODO: 008 CALVATIA.DSP.Web does not compile yet; once it does, serve its assembly
    // (typeof(CALVATIA.DSP.Web.Accounts).Assembly) here and call one of its contracts that needs no
    // handler data, instead of this contract of the test's own.
    public class Samples : LightNodeContract
    {
        public enum Shape { Circle, Square }

        public class Sample
        {
            public int No { get; set; }
            public string[] Tags { get; set; }
            public Shape? Shape { get; set; }
            public string Name { get; set; }
            public DateTime Created { get; set; }
        }

        [Get]
        public Task<Sample> Find(int no, string[] tags, Shape? shape, string name)
        {
            if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            return Task.FromResult(new Sample { No = no, Tags = tags, Shape = shape, Name = name, Created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) });
        }
    }

    public class ApiStartup
    {
        // The /api branch as DICOMApp's Startup sets it up.
        public void Configuration(IAppBuilder app)
        {
            app.Map("/api", x =>
            {
                var policy = AcceptVerbs.Get | AcceptVerbs.Post | AcceptVerbs.Put | AcceptVerbs.Delete | AcceptVerbs.Patch;
                x.UseLightNode(
                    new LightNodeOptions(policy, new GZipJilContentFormatter(Jil.Options.ISO8601, "application/json", "json"))
                    {
                        ErrorHandlingPolicy = ErrorHandlingPolicy.ReturnInternalServerError,
                        OperationMissingHandlingPolicy = OperationMissingHandlingPolicy.ReturnErrorStatusCode,
                        ParameterStringImplicitNullAsDefault = true,
                        ParameterEnumAllowsFieldNameParse = true,
                        UseOtherMiddleware = false,
                        StreamWriteOption = StreamWriteOption.NotWriteAndNotDispose
                    },
                    typeof(Samples).Assembly);
            });
        }
    }

    public class LightNodeApiTests
    {
        [Fact]
        public async Task ContractOperationAnswersJson()
        {
            using (var server = TestServer.Start<ApiStartup>())
            using (var client = server.CreateClient())
            {
                var response = await client.GetAsync("api/Samples/Find?no=3&tags=a&tags=b&shape=square");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var json = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                Assert.Equal(3, (int)json["No"]);
                Assert.Equal(new[] { "a", "b" }, json["Tags"].ToObject<string[]>());
                Assert.Equal("Square", (string)json["Shape"]);
                Assert.Equal(JTokenType.Null, json["Name"].Type);
                Assert.Equal("2020-01-02T03:04:05Z", (string)json["Created"]);

                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Samples/Find?no=0")).StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/Samples/Find?no=x")).StatusCode);
            }
        }
    }
}
