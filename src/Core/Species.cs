/*
 * Names the two species, Cat and Dog, as enum values.
 */
namespace DeskPet;

public enum Species { Cat, Dog }
