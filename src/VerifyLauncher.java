import java.io.InputStream;
import java.security.CodeSigner;
import java.util.Arrays;
import java.util.Enumeration;
import java.util.HashSet;
import java.util.Set;
import java.util.jar.JarEntry;
import java.util.jar.JarFile;

/**
 * The launcher's signature check, run by Bootstrap.VerifyLauncher as
 * {@code java -cp <folder> VerifyLauncher <jar>}. It exits 0 only when the jar opens with
 * verification on, has a manifest, every entry reads through to its end (a changed entry then
 * throws SecurityException) and every entry outside META-INF is signed, all by the same signer.
 * Anything else prints the reason to stderr and exits 1.
 */
public final class VerifyLauncher {
    public static void main(String[] args) {
        try {
            if (args.length != 1) throw new IllegalArgumentException("Usage: VerifyLauncher <jar>");
            verify(args[0]);
        } catch (Exception e) {
            System.err.println(e);
            System.exit(1);
        }
    }

    private static void verify(String path) throws Exception {
        try (JarFile jar = new JarFile(path, true)) {
            if (jar.getManifest() == null) throw new SecurityException("The jar has no manifest: " + path);
            Set<CodeSigner> signer = null;
            byte[] buffer = new byte[65536];
            Enumeration<JarEntry> entries = jar.entries();
            while (entries.hasMoreElements()) {
                JarEntry entry = entries.nextElement();
                // Signers are known only once the entry has been read to its end.
                try (InputStream stream = jar.getInputStream(entry)) {
                    while (stream.read(buffer) != -1) { }
                }
                if (entry.isDirectory() || entry.getName().toUpperCase().startsWith("META-INF/")) continue;
                CodeSigner[] signers = entry.getCodeSigners();
                if (signers == null || signers.length == 0) throw new SecurityException("Unsigned entry: " + entry.getName());
                Set<CodeSigner> found = new HashSet<>(Arrays.asList(signers));
                if (signer == null) signer = found;
                else if (!signer.equals(found)) throw new SecurityException("Entry signed by another signer: " + entry.getName());
            }
            if (signer == null) throw new SecurityException("The jar holds no signed entry: " + path);
        }
    }
}
