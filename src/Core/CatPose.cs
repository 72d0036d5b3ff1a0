namespace DeskPet;

/// The pet's body poses, each drawn by CatRenderer.
public enum CatPose { sit, stand, walk, run, crouch, jump, fall, held, asleep, groom, eat, bat }
