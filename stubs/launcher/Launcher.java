/**
 * Stand-in for the Raltador launcher application (Raltador Launcher.jar), which is not part of
 * this project: stubs/build packs it as a signed jar with this Main-Class. It says that it
 * started and returns, so the loader's launch stage sees a clean start.
 */
public final class Launcher {
    public static void main(String[] args) {
        System.out.println("Raltador Launcher (stand-in) started on Java " + System.getProperty("java.version"));
    }
}
