/*
 * Checks that ImSwitchService puts the poi into its JSON request bodies as a number, and turns
 * replies into result tuples. A read reply becomes (Ok, status, name, reason) and an update reply
 * becomes (Ok, message).
 */
namespace Norvetra.Tests;

public class ImSwitchTests
{
    [Fact]
    public void BodiesCarryThePoiAsNumberAndRepliesReadOpenAndClosed()
    {
        // The id is trimmed and written unquoted, so " 1234567 " becomes the number 1234567 in a
        // one-element list.
        Assert.Equal("""{"poiIdList":[1234567]}""", ImSwitchService.BuildReadBody(" 1234567 "));
        Assert.Equal("""{"poiId":1234567,"status":1}""", ImSwitchService.BuildUpdateBody("1234567", ImSwitchService.StatusOn));

        Assert.Equal((true, ImSwitchService.StatusOn, "城南店", ""),
            ImSwitchService.ParseReadStatus("""{"code":0,"data":{"poiList":[{"poiName":"城南店","imStatus":1}]}}"""));
        Assert.Equal((true, ImSwitchService.StatusOff, "城北店", ""),
            ImSwitchService.ParseReadStatus("""{"code":"0","data":{"poiList":[{"poiName":"城北店","imStatus":"0"}]}}"""));
        Assert.Equal((true, "ok"), ImSwitchService.ParseUpdateResult("""{"code":0,"msg":"ok"}"""));
    }

    [Fact]
    public void ErrorRepliesAreFailuresWithTheReason()
    {
        // A nonzero code fails with status -1 and uses the reply's msg as the reason.
        Assert.Equal((false, -1, "", "登录已失效"), ImSwitchService.ParseReadStatus("""{"code":401,"msg":"登录已失效"}"""));
        Assert.False(ImSwitchService.ParseReadStatus("""{"code":0,"data":{"poiList":[]}}""").Ok);
        Assert.Equal((false, -1, "城南店", "imStatus 取值异常"),
            ImSwitchService.ParseReadStatus("""{"code":0,"data":{"poiList":[{"poiName":"城南店","imStatus":null}]}}"""));
        // With no msg, the reason falls back to naming the code.
        Assert.Equal((false, "接口返回 code=3"), ImSwitchService.ParseUpdateResult("""{"code":3}"""));
        Assert.StartsWith("解析失败：", ImSwitchService.ParseUpdateResult("<html>502</html>").Message);
    }
}
