/*
 * Runs short scripts that build and read value types (vectors, CFrame, Color3, UDim2, BrickColor,
 * Enum items and typeof) and compares printed text with expected values. Run fails the test unless
 * the script is still started after half a second, so a script that errors never reaches the
 * output check.
 */
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 4: value types.</summary>
public class ValueTypeTests
{
    private static string[] Run(string source)
    {
        using var place = new Place().Script("game.ServerScriptService.Main", source).Start();
        place.Run(0.5);
        Assert.Equal("started", place.StatusOf("game.ServerScriptService.Main"));
        return place.PrintedBy("game.ServerScriptService.Main");
    }

    [Fact]
    public void ValueTypesAreMadeAndRead()
    {
        var printed = Run(@"
local v = Vector3.new(1, 2, 2)
local frame = CFrame.new(1, 2, 3)
local color = Color3.fromRGB(255, 0, 51)
local size = UDim2.new(0.5, 10, 1, -20)
print(v.magnitude, (v + Vector3.new(1, 0, 0)).X, Vector2.new(3, 4).magnitude, frame.p.Z, color.r, math.floor(color.b * 255 + 0.5))
print(BrickColor.new('Bright red').Number, BrickColor.Red().Name, size.X.Offset, size.yScale, Enum.Font.Arial, tick() >= 0, time() == tick())");

        // Vector3(1, 2, 2) has magnitude √(1 + 4 + 4) = 3 and Vector2(3, 4) has magnitude 5.
        // fromRGB(255, 0, 51) gives r = 1 and b = 51/255, which rounds back to 51. UDim2's X
        // offset is 10 and its Y scale 1.
        Assert.Equal(new[] { "3\t2\t5\t3\t1\t51", "21\tBright red\t10\t1\tEnum.Font.Arial\ttrue\ttrue" }, printed);
    }

    [Fact]
    public void VectorsDivideByNegativeNumbersAndHoldOffZero()
    {
        var printed = Run(@"
local v = Vector3.new(4, 0, -8) / -2
local w = Vector2.new(6, -3) / -3
print(v.X, v.Z, w.X, w.Y, (Vector3.new(1, 0, 0) / 0).X < math.huge)");

        // (4, 0, -8) / -2 is (-2, 0, 4) and (6, -3) / -3 is (-2, 1). Dividing by zero still leaves
        // X below math.huge.
        Assert.Equal(new[] { "-2\t4\t-2\t1\ttrue" }, printed);
    }

    [Fact]
    public void CFrameAnglesComposeXyzAndTheOperatorsWorkInBothSpaces()
    {
        var printed = Run(@"
local function round(v) return math.floor(v.X + 0.5) .. ',' .. math.floor(v.Y + 0.5) .. ',' .. math.floor(v.Z + 0.5) end
local up = Vector3.new(0, 1, 0)
print(round(CFrame.Angles(math.pi / 2, math.pi / 2, 0) * up), round(CFrame.fromEulerAnglesXYZ(math.pi / 2, math.pi / 2, 0) * up), round(CFrame.fromEulerAnglesYXZ(math.pi / 2, math.pi / 2, 0) * up))
local frame = CFrame.new(Vector3.new(10, 0, 0), Vector3.new(10, 0, -5)) * CFrame.Angles(0, math.pi, 0)
print(round(frame.lookVector), round((frame + Vector3.new(0, 3, 0)).p), round((frame - Vector3.new(10, 0, 0)).p))
print(round(frame:pointToObjectSpace(Vector3.new(10, 0, 4))), round(frame:pointToWorldSpace(Vector3.new(0, 0, 4))), round(frame:inverse() * frame.p))
print(round(frame:toObjectSpace(CFrame.new(10, 1, 0)).p), round(frame:vectorToWorldSpace(Vector3.new(1, 0, 0))))");

        // Angles and fromEulerAnglesXYZ agree and carry up to 0,0,1, while the YXZ order gives
        // 1,0,0. The frame at x = 10 looks toward -Z and is then turned half a circle, so it faces
        // +Z. As a result, world z = 4 becomes object z = -4 and object z = 4 becomes world z =
        // -4.
        Assert.Equal(new[] { "0,0,1\t0,0,1\t1,0,0", "0,0,1\t10,3,0\t0,0,0", "0,0,-4\t10,0,-4\t0,0,0", "0,1,0\t-1,0,0" }, printed);
    }

    [Fact]
    public void TypeofNamesEveryKind()
    {
        var printed = Run(@"
print(typeof(5), typeof(nil), typeof({}), typeof('a'), typeof(true), typeof(print))
print(typeof(Vector3.new()), typeof(Vector2.new()), typeof(CFrame.new()), typeof(Color3.new()), typeof(BrickColor.new(1)), typeof(UDim2.new()), typeof(workspace))");

        // Any Instance, here workspace, reports plain 'Instance' rather than its class name.
        Assert.Equal(new[] { "number\tnil\ttable\tstring\tboolean\tfunction", "Vector3\tVector2\tCFrame\tColor3\tBrickColor\tUDim2\tInstance" }, printed);
    }

    [Fact]
    public void BrickColorsGoByNameAndByNumber()
    {
        var printed = Run(@"
local orange = BrickColor.new('Br. yellowish orange')
print(orange.Number, BrickColor.new(105).Name, BrickColor.new('Bright orange').Number, BrickColor.new(106).Name)
print(BrickColor.new('no such colour').Number, BrickColor.new(21) == BrickColor.Red(), type(BrickColor.Random().Number))");

        // 105 and 106 map both ways between name and number. An unknown name gives Number 2, and
        // BrickColor.new(21) compares equal to BrickColor.Red().
        Assert.Equal(new[] { "105\tBr. yellowish orange\t106\tBright orange", "2\ttrue\tnumber" }, printed);
    }
}
