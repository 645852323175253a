namespace Net.Combat{public static class CatchUpView{public static double At(double now,double lagTicks,float leftSeconds,float hz)=>now-lagTicks-(leftSeconds>0f&&hz>0f?(double)leftSeconds*hz:0);}}
