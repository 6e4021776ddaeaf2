/*
 * Command byte values carried in each frame's second header byte.
 */
namespace DrasaVex.Smux;

public class SMuxCommand {
    
    public static byte CMD_SYN = 0;
    public static byte CMD_FIN = 1;
    public static byte CMD_PSH = 2;
    public static byte CMD_NOP = 3;
}
