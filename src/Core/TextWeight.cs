/*
 * Names four text weights, ordered from Normal up to Heavy.
 */
namespace DeskPet;

public enum TextWeight { Normal, Medium, Semibold, Heavy }
