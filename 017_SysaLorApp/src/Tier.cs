/*
 * Declares three ordered levels with explicit values 0 to 2.
 */
namespace SysaLor.App;

public enum Tier
{
	Free = 0,
	Light = 1,
	Pro = 2,
}
