using System.Collections.Concurrent;
using Xunit;

namespace EVRARO;

/// <summary>도구 파이프: 도구 슬롯(ToolHost), 이 프로세스만의 파이프(PipeListener), 재생기 사이의 넘기기(PlayerRouter).</summary>
public sealed class PipesTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void AClaimedSlotHandsEveryMessageOnAndASecondClaimGetsNull()
    {
        // A fresh id per run keeps a slot left behind by another run from making the first claim
        // fail.
        var id = "test-" + Guid.NewGuid().ToString("N");
        var name = ToolClient.PipeName(id);
        var got = new BlockingCollection<ToolMessage>();
        using (var host = ToolHost.Claim(id, false))
        {
            Assert.NotNull(host);
            // While the first holder is alive, a second claim on the same id gets null.
            Assert.Null(ToolHost.Claim(id, false));
            host.Listen(got.Add);

            Assert.True(ToolClient.Send(name, new ToolMessage("activate"), 2000));
            Assert.True(ToolClient.Send(name, new ToolMessage("open") { Path = "/v/영화.mkv", At = 12.5, Frame = "1,2,3,4" }, 2000));
            Assert.True(got.TryTake(out var activate, Wait));
            Assert.Equal("activate", activate.Cmd);
            Assert.True(got.TryTake(out var open, Wait));
            Assert.True(open is { Cmd: "open", Path: "/v/영화.mkv", At: 12.5, Frame: "1,2,3,4" });
            Assert.Null(ToolHost.Claim(id, false));   // 듣는 동안에도 슬롯은 비지 않는다
        }

        // After Dispose nobody listens on the name, so a short 200 ms timeout is enough for Send
        // to return false.
        Assert.False(ToolClient.Send(name, new ToolMessage("activate"), 200));
        using var again = ToolHost.Claim(id, false);
        Assert.NotNull(again);   // Dispose 가 이름을 놓았다
    }

    [Fact]
    public void TheRouterForwardsASharedMessageToTheLastPlayerAndKeepsItOtherwise()
    {
        // Random ids in [2^22, 2^30) make a clash with another run's pipe unlikely; self is other
        // + 1 so "last" can point at either.
        int other = Random.Shared.Next(1 << 22, 1 << 30), self = other + 1, last = other;
        var alive = true;
        var forwarded = new BlockingCollection<ToolMessage>();
        var kept = new List<string>();
        var router = new PlayerRouter(self, () => last, _ => alive,
            (pid, message) => ToolClient.Send(PlayerRouter.OwnPipe(pid), message, 1000), message => kept.Add(message.Cmd));

        using (new PipeListener(PlayerRouter.OwnPipe(other), forwarded.Add))
        {
            router.OnShared(new ToolMessage("activate"));
            Assert.True(forwarded.TryTake(out var message, Wait));
            Assert.Equal("activate", message.Cmd);
            Assert.Empty(kept);

            last = self;
            router.OnShared(new ToolMessage("self"));
            (last, alive) = (other, false);
            router.OnShared(new ToolMessage("gone"));
        }
        alive = true;
        router.OnShared(new ToolMessage("no-pipe"));   // 프로세스는 있지만 그 파이프가 닫혔다

        Assert.Equal(["self", "gone", "no-pipe"], kept);
        Assert.Empty(forwarded);
    }
}
