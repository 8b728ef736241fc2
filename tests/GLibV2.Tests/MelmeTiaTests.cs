/*
 * Exercises the MelmeTia helpers. ConfigurationHelper settings have a key prefix that decides the
 * type a value is read back as, and connection strings are looked up by name. JsonHelper and
 * XmlHelper write and read files under the Configurations folder of the current directory, using
 * the test types declared here. InConfigurations deletes earlier copies, so each File.Exists check
 * shows that the current run wrote the file.
 */
using System.Xml.Linq;
using MelmeTia;
using Xunit;

namespace GLibV2.Tests;

public class MelmeTiaTests
{
    /// <summary>
    /// Both the Name field and the Loss property come back on reading. An XElement of another name
    /// is refused by the element constructor.
    /// </summary>
    public class Fiber : XmlHelper.BaseLinqXml
    {
        public string Name = "";
        public double Loss { get; set; }
        public Fiber() { }
        public Fiber(XElement xele) : base(xele) { }
    }

    public record Port(string Name, int Baud);

    public record Slot(int Number);

    [Fact]
    public void Setting_AddedReadTypedChangedDeleted_OtherPrefixRefused()
    {
        // The Enable_ prefix reads as bool, where "true" gives true and "yes" gives false. Param_
        // reads as the string, and List_ splits on commas into a string array.
        ConfigurationHelper.AddSetting("Enable_Test", "true");
        ConfigurationHelper.AddSetting("Param_Port", "/dev/ttyUSB0");
        ConfigurationHelper.AddSetting("Enable_Other", "yes");
        Assert.Equal(true, ConfigurationHelper.GetSetting("Enable_Test"));
        Assert.Equal(false, ConfigurationHelper.GetSetting("Enable_Other"));
        Assert.Equal("/dev/ttyUSB0", ConfigurationHelper.GetSetting("Param_Port"));
        ConfigurationHelper.SetSetting("Param_Port", "/dev/ttyUSB1");
        Assert.Equal("/dev/ttyUSB1", ConfigurationHelper.GetSetting("Param_Port"));
        Assert.True(ConfigurationHelper.DeleteSetting("Param_Port"));
        // A second delete returns false, and reading a deleted key throws ArgumentException.
        Assert.False(ConfigurationHelper.DeleteSetting("Param_Port"));
        Assert.Throws<ArgumentException>(() => ConfigurationHelper.GetSetting("Param_Port"));
        ConfigurationHelper.AddSetting("List_Ports", "a,b");
        Assert.Equal(new[] { "a", "b" }, ConfigurationHelper.GetSetting("List_Ports"));
        // Other_ is not a known prefix, so adding it is refused.
        Assert.Throws<ArgumentException>(() => ConfigurationHelper.AddSetting("Other_Ports", "a,b"));
        // Removes the keys added here so that a later run can add them again.
        ConfigurationHelper.DeleteSetting("Enable_Test");
        ConfigurationHelper.DeleteSetting("Enable_Other");
        ConfigurationHelper.DeleteSetting("List_Ports");
    }

    [Fact]
    public void GetConnection_OfANameAndOfAMissingName()
    {
        Assert.Equal("Data Source=results.db", ConfigurationHelper.GetConnection("Results"));
        // An unknown name gives an empty string, not an exception.
        Assert.Equal(string.Empty, ConfigurationHelper.GetConnection("Missing"));
    }

    private static string InConfigurations(string file)
    {
        var path = Path.Combine(Environment.CurrentDirectory, "Configurations", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
        return path;
    }

    [Fact]
    public async Task Json_RoundTripInConfigurations_MissingFileAndUnwritablePathThrow()
    {
        var path = InConfigurations("readings.json");
        // Given "readings", the file is written as readings.json, while reading takes the name
        // with its extension.
        JsonHelper.SerializeToJson(new Dictionary<string, float> { ["1310"] = -10.5f }, "readings");
        Assert.True(File.Exists(path));
        Assert.Equal(-10.5f, JsonHelper.DeserializeFromJson<Dictionary<string, float>>("readings.json")["1310"]);
        Assert.Throws<FileNotFoundException>(() => JsonHelper.DeserializeFromJson<Dictionary<string, float>>("nothing"));
        // Serializing with no name is expected to throw UnauthorizedAccessException. WaitAsync
        // bounds the wait at 10 s.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Task.Run(() => JsonHelper.SerializeToJson(new Dictionary<string, float>())).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Xml_CreateReadOfBaseLinqXml_AndOtherElementRefused()
    {
        var path = InConfigurations("Fiber.xml");
        // A null Name reads back as an empty string.
        XmlHelper.CreateXML(new[] { new Fiber { Name = "A", Loss = 0.35 }, new Fiber { Name = "B", Loss = 0.2 }, new Fiber { Name = null!, Loss = 0.1 } });
        Assert.True(File.Exists(path));
        var read = XmlHelper.ReadXML<Fiber>().OrderBy(f => f.Name).ToArray();
        Assert.Equal(new[] { ("", 0.1), ("A", 0.35), ("B", 0.2) }, read.Select(f => (f.Name, f.Loss)));
        Assert.Throws<ArgumentException>(() => new Fiber(new XElement("Other")));
    }

    [Fact]
    public void Xml_CreateReadThroughLinqXmlFactory_AFileEachType()
    {
        var path = InConfigurations("Port.xml");
        // Each type goes to its own file named after it (Port.xml, Slot.xml), and reading takes
        // that name. The Port result is ordered by Baud because the order read back is not
        // asserted.
        XmlHelper.Create(new[] { new Port("/dev/ttyS0", 9600), new Port("/dev/ttyS1", 115200) });
        XmlHelper.Create(new[] { new Slot(3) });
        Assert.True(File.Exists(path));
        Assert.Equal(new[] { new Port("/dev/ttyS0", 9600), new Port("/dev/ttyS1", 115200) }, XmlHelper.Read<Port>("Port").OrderBy(p => p.Baud));
        Assert.Equal(new[] { new Slot(3) }, XmlHelper.Read<Slot>("Slot"));
    }
}
