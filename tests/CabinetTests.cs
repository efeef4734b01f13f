using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DotaLink.Tests
{
    /// <summary>RoomLink.Parse and CabinetApi.Call's rules, through its handler constructor.</summary>
    public class CabinetTests
    {
        /// <summary>
        /// A well-formed room id is 32 lowercase characters and a token 64; tests break them by
        /// upper-casing the room or dropping one token character.
        /// </summary>
        static readonly string Room = new string('a', 32), Token = new string('b', 64);

        /// <summary>
        /// Every request is recorded in order before the answer function runs, so a request whose
        /// answer throws is still counted.
        /// </summary>
        sealed class Handler : HttpMessageHandler
        {
            public readonly List<HttpRequestMessage> Seen = new List<HttpRequestMessage>();
            readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Seen.Add(request);
                return Task.FromResult(answer(request));
            }
        }
        /// <summary>
        /// Casting the int lets a test send any status, such as 302 or 410, with a plain string
        /// body.
        /// </summary>
        static HttpResponseMessage Answer(int status, string body) => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
        // The second server in DOTALINK_CABINET is 127.0.0.2: these handlers fail the first one.
        static bool First(HttpRequestMessage r) => r.RequestUri.Host == "127.0.0.1";

        [Fact]
        public void RoomLinkParsesBothFormsAndRejectsOthers()
        {
            // Surrounding spaces and the trailing newline of a pasted code are accepted.
            var code = RoomLink.Parse(" DLP2-" + Room + "-" + Token + "\n");
            var link = RoomLink.Parse("dotalink://connect/" + Room + "/" + Token);
            Assert.Equal((Room, Token), (code.Id, code.Token));
            Assert.Equal((Room, Token), (link.Id, link.Token));
            // An upper-case room id, a link with extra trailing slashes and null are each refused
            // with FormatException.
            Assert.Throws<FormatException>(() => RoomLink.Parse("DLP2-" + Room.ToUpperInvariant() + "-" + Token));
            Assert.Throws<FormatException>(() => RoomLink.Parse("dotalink://connect/" + Room + "/" + Token + "//"));
            Assert.Throws<FormatException>(() => RoomLink.Parse(null));
        }

        [Fact]
        public async Task CallRefusesMalformedRoomOrTokenBeforeAnyRequest()
        {
            var handler = new Handler(r => Answer(200, "{}"));
            var api = new CabinetApi(handler);
            // Both bad inputs fail before sending, so the handler records nothing.
            await Assert.ThrowsAsync<FormatException>(() => api.Call(Room.ToUpperInvariant(), Token));
            await Assert.ThrowsAsync<FormatException>(() => api.Call(Room, Token.Substring(1)));
            Assert.Empty(handler.Seen);
        }

        [Fact]
        public async Task GetMovesToTheOtherServerAfterATransportErrorAndKeepsIt()
        {
            // Seen[0] is the failed attempt on the first server and Seen[1] the retry on the
            // second, which carries the bearer token and the room path.
            var handler = new Handler(r => First(r) ? throw new HttpRequestException("down") : Answer(200, "{\"title\":\"x\"}"));
            var api = new CabinetApi(handler);
            Assert.Equal("x", Json.Str(await api.Call(Room, Token), "title"));
            Assert.Equal("Bearer " + Token, handler.Seen[1].Headers.Authorization.ToString());
            Assert.Equal("/api/rooms/" + Room, handler.Seen[1].RequestUri.AbsolutePath);
            await api.Call(Room, Token);
            Assert.Equal(3, handler.Seen.Count);
            Assert.Equal("127.0.0.2", handler.Seen[2].RequestUri.Host);
        }

        [Fact]
        public async Task PostIsTriedOnceAndBothFailuresAreReported()
        {
            // The inner WebException with NameResolutionFailure is what selects the DNS wording in
            // the message.
            var handler = new Handler(r => throw new HttpRequestException("down", new WebException("x", WebExceptionStatus.NameResolutionFailure)));
            var api = new CabinetApi(handler);
            // A POST with an action goes to the room path plus the action and is not retried on
            // the second server.
            var post = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call(Room, Token, "close", new { }));
            Assert.Single(handler.Seen);
            Assert.Equal("/api/rooms/" + Room + "/close", handler.Seen[0].RequestUri.AbsolutePath);
            Assert.Contains("127.0.0.1: Windows не смог определить адрес кабинета (DNS).", post.Message);
            // A GET tries both servers and names each failure by its host in one message.
            var get = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call(Room, Token));
            Assert.Contains("127.0.0.1: ", get.Message);
            Assert.Contains("127.0.0.2: ", get.Message);
        }

        [Fact]
        public async Task ErrorStatusIsNotRetriedAndMapsToItsMessage()
        {
            var expected = new Dictionary<int, string>
            {
                { 401, "Личный код не принят. Скопируй код из своей комнаты заново." },
                { 403, "Личный код не принят. Скопируй код из своей комнаты заново." },
                { 404, "Комната не найдена. Открой актуальную комнату в кабинете." },
                { 410, "Комната закрыта или истекла. Создай новую в кабинете." },
                { 429, "Слишком много запросов. Подожди немного и нажми «Повторить»." },
                { 500, "Ошибка кабинета: HTTP 500. Нажми «Повторить»." },
            };
            foreach (var pair in expected)
            {
                // A fresh handler per status keeps the single-request check independent of earlier
                // iterations.
                var handler = new Handler(r => Answer(pair.Key, "{\"error\":1}"));
                var e = await Assert.ThrowsAsync<CabinetException>(() => new CabinetApi(handler).Call(Room, Token));
                Assert.Equal((pair.Key, pair.Value), (e.Status, e.Message));
                Assert.Single(handler.Seen);
            }
        }

        [Fact]
        public async Task RedirectAndNonJsonBodiesGetTheirOwnMessages()
        {
            // A 302 is reported, not followed; a 200 whose body is HTML or JSON null is refused as
            // not room data.
            var redirect = await Assert.ThrowsAsync<InvalidOperationException>(() => new CabinetApi(new Handler(r => Answer(302, "{}"))).Call(Room, Token));
            Assert.StartsWith("Кабинет вернул перенаправление (HTTP 302).", redirect.Message);
            foreach (var body in new[] { "<html>", "null" })
            {
                var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new CabinetApi(new Handler(r => Answer(200, body))).Call(Room, Token));
                Assert.StartsWith("Кабинет вернул ответ вместо данных комнаты (HTTP 200).", e.Message);
            }
        }
    }
}
