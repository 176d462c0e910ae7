using MelonLoader;

[assembly: MelonInfo(typeof(FavoritesMod.Main), "Fusion Favorites", "1.0.0", "Fusion Favorites")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
