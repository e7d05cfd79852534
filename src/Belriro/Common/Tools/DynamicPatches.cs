namespace Belriro.Common.Tools;

public static class DynamicPatches { }
