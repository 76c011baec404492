/*
 * Enumerations naming front and back ports, the receive switch setting, and regions.
 */
namespace Mirotix.Platform.PIM
{
  public enum FrontPort
  {
    Port1,
    Port2
  }
  
  public enum BackPort
  {
    Tx1,
    Tx2,
    Rx
  }

  public enum RxSwitch
  {
    Unspecified,
    None,
    Switch1
  }

  public enum Region
  {
    /// <summary>
    /// All is the first member, so it is the default (zero) value.
    /// </summary>
    All,

    APAC,
    China,
    EALA,
    EMEA,
    EU,
    Japan,
    NAR
  }
}
