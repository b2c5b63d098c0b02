// Stand-in for the Minecraft client: prints what it was started with, then stays open like a
// game until it is ended, or quits with code 0 after MIVEFEN_GAME_SECONDS seconds (default 10).
public class StandInGame {
    public static void main(String[] args) throws InterruptedException {
        long maxMb = Runtime.getRuntime().maxMemory() / (1024 * 1024);
        System.out.println("StandInGame started, max memory " + maxMb + " MB, args: " + String.join(" ", args));
        String seconds = System.getenv("MIVEFEN_GAME_SECONDS");
        Thread.sleep(1000L * (seconds == null ? 10 : Integer.parseInt(seconds)));
        System.out.println("StandInGame closed");
    }
}
