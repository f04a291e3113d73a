/*
 * Class ids stored as ints in saves; None (0) means no class.
 */
namespace RenveNor.Foundation.Classes {
public enum PlayerClass{None=0,Tank=1,Rogue=2,Ranger=3,Thrower=4,Support=5,Magician=6,Berserker=7,Warrior=8}
}
