/// <summary>
/// The general direction a street runs in, from A to B.
/// </summary>
public enum JALTALORStreetOrientation
{
    SN,
    NS,
    WE,
    EW
}
