namespace DeskPet;

public enum CatPose { sit, asleep }
