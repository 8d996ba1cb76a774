using Common.Enum;
using Common.Model;
using Xunit;

public class MsgModelsTests
{
    [Fact]
    public void ServerConfigMessageYieldsItsModelAndMalformedJsonGivesFalse()
    {
        var msg = new MsgModels { SubType = MsgSubType.ServerConfigModel, Model = "{}" };
        Assert.True(msg.CheckTypes(MsgSubType.ServerConfigModel));
        Assert.True(msg.TryGetModel<ServerConfigModel>(out var model));
        Assert.NotNull(model);

        msg.Model = "{not json";
        Assert.False(msg.TryGetModel<ServerConfigModel>(out _));
    }
}
