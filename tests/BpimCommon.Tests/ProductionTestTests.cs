/*
 * Round-trips a version 1 production test file. Test.Read upgrades it to version 2, and Write
 * saves it with TestSteps in place of Steps. A second Read of the saved file must give back the
 * metadata, units, prompt and each step's settings. The files live in a temporary directory that
 * the finally block deletes.
 */
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using System.Xml.Linq;

namespace BpimCommon.Tests;

public class ProductionTestTests
{
    /// <summary>
    /// The version 1 layout keeps the prompt fields and the configuration (ports, cable losses,
    /// frequencies) directly inside each Step. The test expects the upgrade to split them into a
    /// TestStep that holds one step with its Configuration.
    /// </summary>
    private const string Version1 = """
        <Test>
          <Metadata><ModelNumber>M-1</ModelNumber><Operator>Ann</Operator></Metadata>
          <PimUnits>dBc</PimUnits>
          <Steps>
            <Step>
              <ShowPrompt>true</ShowPrompt>
              <PromptMessage>Connect the load</PromptMessage>
              <Mode>time</Mode>
              <PIMThreshold_dBm>-110.5</PIMThreshold_dBm>
              <Product>IM3L</Product>
              <TxPorts><Band Name="B1">Port2</Band></TxPorts>
              <TestPortCableLosses_dB><Port Name="Port2">0.25</Port></TestPortCableLosses_dB>
              <Tx1Freq_kHz>925000</Tx1Freq_kHz>
              <Tx1SweepRange_kHz Start="925000" End="935000" />
              <TestDuration_ms>2000</TestDuration_ms>
            </Step>
          </Steps>
        </Test>
        """;

    [Fact]
    public void Version1_file_is_upgraded_and_saved_as_version2()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var v1 = Path.Combine(dir.FullName, "v1.xml");
            var v2 = Path.Combine(dir.FullName, "v2.xml");
            File.WriteAllText(v1, Version1);

            var test = new Test();
            test.Read(v1);
            // Read upgrades while it reads, so Version is already 2 before anything is written.
            Assert.Equal(2, test.Version);
            test.Write(v2);

            var saved = XDocument.Load(v2).Root!;
            Assert.Equal("2", saved.Element("Version")!.Value);
            Assert.Null(saved.Element("Steps"));
            Assert.Single(saved.Element("TestSteps")!.Elements("TestStep"));

            var again = new Test();
            again.Read(v2);
            Assert.Equal("dBc", again.PimUnits);
            Assert.Equal("Ann", again.Metadata.Operator);
            var testStep = Assert.Single(again.TestSteps);
            Assert.True(testStep.ShowPrompt);
            Assert.Equal("Connect the load", testStep.PromptMessage);
            var step = Assert.Single(testStep.Steps);
            Assert.Equal(ModeId.Time, step.Mode);
            Assert.Equal(-110.5, step.PimThreshold_dBm);
            Assert.Equal(2000, step.TestDuration_ms);
            // The version 1 file has no Use, and the upgraded configuration is expected to carry
            // Production.
            Assert.Equal(Use.Production, step.Configuration.Use);
            Assert.Equal("IM3L", Assert.Single(step.Configuration.Products).Name);
            Assert.Equal(FrontPort.Port2, step.Configuration.TxPorts["B1"]);
            Assert.Equal(0.25, step.Configuration.TestPortCableLosses_dB[FrontPort.Port2]);
            Assert.Equal(925000, step.Configuration.Tx1Freq_kHz);
            Assert.Equal(935000, step.Configuration.Tx1SweepRange_kHz.End);
            // The file gives no RxPorts element, and the configuration keeps it null.
            Assert.Null(step.Configuration.RxPorts);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
