using System;
using System.Reflection;
using System.Reflection.Emit;

internal sealed class HookFactory {
	internal static HookHandle CreateHook(HookContext context, HookSpec spec, MethodBase method) {
		IlBuilder builder = new IlBuilder(context.c, method);
		DynamicMethod dynamicMethod = builder.a(spec);
		Type type = context.be(spec, builder);
		if (!spec.p)
		{
			return new DelegateHook(dynamicMethod.CreateDelegate(type), spec.q);
		}
		object obj = context.bf(dynamicMethod, type);
		return new ConfigHelper(dynamicMethod.Name, obj, spec.q);
	}

	internal static int SelectConstant(int value) {
		int num = value;
		switch (num - (unchecked(~(-528662421 ^ 62565666) - 473436630) >> 1))
		{
		case 1:
			return unchecked(-(652796167 + -47643765 ^ 605152408));
		case 3:
			return unchecked(-(474748295 ^ 474748294)) << 2;
		case 0:
			return unchecked(-((-2126823667 ^ 642304257) - -714168124 >> 2) + -192851090);
		case 7:
			return unchecked(-(-635479629)) ^ 635479631;
		case 4:
			return unchecked((726027526 ^ -662506089) - 66708313 + 271919840);
		case 9:
			return unchecked(-(-1486674300 >> 2 ^ 301353088) - 131169774);
		default:
			return unchecked(-31825982 - 297171033 + 328997014);
		}
	}
}
