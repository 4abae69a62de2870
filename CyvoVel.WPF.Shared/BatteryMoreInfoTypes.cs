/*
 * Chooses which battery detail CheckBatteryMoreInfoEvent asks to show: voltage, last change or
 * open/close.
 */
namespace CyvoVel.WPF {
    public enum BatteryMoreInfoTypes {
        Voltage,
        LastChange,
        OpenClose
    }
}
