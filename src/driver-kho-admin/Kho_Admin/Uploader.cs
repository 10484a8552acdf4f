/*
 * Uploads driver packages to a server. Each package is first staged in a temp folder, either
 * exported with pnputil or copied from a local folder. Every staged file is then hashed into a
 * sorted manifest, and the server is asked whether it already holds that exact file set. If it
 * does, the device data sent with the check is enough and nothing is compressed. Otherwise the
 * folder is packed with 7-Zip and sent as one multipart POST below 4 MB, or as 8 MB chunks that
 * resume from the server's reported offset and end with a finalize call. Device data comes from
 * two WMI queries joined by instance ID, and responses are read by plain substring matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace KhoChrome
{
    // Gửi gói driver lên kho:
    //  - Gửi MANIFEST (danh sách file + sha) trước; kho đã có → chỉ đồng bộ thiết bị, không nén, không tải lên.
    //  - Chưa có → nén 7z rồi gửi: < 4MB một lần POST; >= 4MB theo đoạn (resume) rồi finalize.
    public static class Uploader
    {
        /// <summary>
        /// Archives of 4,194,304 bytes or more take the chunked path; anything smaller is sent in
        /// one POST that is read fully into memory.
        /// </summary>
        private const long ChunkThreshold = 4 * 1024 * 1024;
        /// <summary>
        /// Bytes per chunk POST and the size of the one reusable read buffer. A 20 MB archive goes
        /// as chunks of 8, 8 and 4 MB.
        /// </summary>
        private const int ChunkSize = 8 * 1024 * 1024;
        /// <summary>
        /// The limit applies to the compressed archive, and larger archives are counted as failed
        /// without any upload. The L suffix keeps the product in long arithmetic, since 4 GB does
        /// not fit in an int.
        /// </summary>
        private const long MaxPackageBytes = 4L * 1024 * 1024 * 1024; // 4GB

        /// <summary>
        /// Handles packages in order, reporting through log and polling stopped. An empty server or
        /// token throws before any work. Errors inside one package are caught and counted in
        /// failed, and the loop moves on to the next package.
        /// </summary>
        public static void SendAll(string server, string token, List<DriverPackage> packages,
            Action<string> log, Func<bool> stopped)
        {
            // Null becomes empty and trailing slashes are dropped, so endpoint paths such as
            // "/api/upload.php" can be appended without a double slash.
            server = (server ?? "").Trim().TrimEnd('/');
            if (server.Length == 0) throw new InvalidOperationException("Hãy điền địa chỉ máy chủ.");
            if (String.IsNullOrEmpty(token)) throw new InvalidOperationException("Chưa có mã kết nối tới máy chủ.");

            if (packages == null || packages.Count == 0)
            {
                log("Chưa chọn gói nào để gửi.");
                return;
            }

            // The resolved path is only logged here; the compression itself is done by
            // SevenZipTool.CompressDirectory.
            string sevenZip = SevenZipTool.ResolveExe();
            log("Sẽ gửi " + packages.Count + " gói · định dạng 7-Zip (.7z, LZMA2) · tool: " + sevenZip);

            // Built once for the whole batch, keyed case-insensitively by INF name, and read per
            // package by BuildInfo.
            Dictionary<string, List<DeviceInfo>> byInf = LoadSignedDrivers();

            string work = Path.Combine(Path.GetTempPath(), "kho-driver-gui");
            // The shared work folder is wiped at the start, so staged files or archives from an
            // earlier run cannot enter this run's manifests.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);

            // hwidOnly counts packages settled by the manifest check alone. Those are also counted
            // in updated or exists, so hwidOnly overlaps them, while sent counts only new uploads.
            int sent = 0, updated = 0, exists = 0, hwidOnly = 0, failed = 0;
            foreach (DriverPackage package in packages)
            {
                // Checked at the top of every package. Stopping returns at once, which skips both
                // the final summary and the removal of the work folder.
                if (stopped())
                {
                    log("Đã dừng.");
                    return;
                }

                // The display name prefers OriginalName and falls back to PublishedName when that
                // is null or empty.
                string name = String.IsNullOrEmpty(package.OriginalName) ? package.PublishedName : package.OriginalName;
                log("Đang gửi: " + name + (package.IsFromFolder() ? " (thư mục INF)" : ""));

                try
                {
                    // Trailing separators are trimmed before GetFileName, because "C:\drv\" would
                    // otherwise give an empty name. The result has invalid file-name characters
                    // replaced and names both the stage folder and the archive.
                    string baseName = package.IsFromFolder()
                        ? Safe(Path.GetFileName(package.LocalFolder.TrimEnd('\\', '/')))
                        : Safe(package.PublishedName);
                    // Used when the sanitized name came out empty.
                    if (String.IsNullOrEmpty(baseName)) baseName = "goi";

                    string stageDir = Path.Combine(work, baseName + "-src");
                    // Packages with the same base name share this stage folder, so it is cleared
                    // before staging to keep one package's files out of another's manifest.
                    if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
                    Directory.CreateDirectory(stageDir);

                    if (package.IsFromFolder())
                    {
                        if (!Directory.Exists(package.LocalFolder))
                        {
                            log("  Không thấy thư mục: " + package.LocalFolder);
                            failed++;
                            continue;
                        }
                        log("  Đóng gói từ thư mục…");
                        CopyTree(package.LocalFolder, stageDir);
                    }
                    else
                    {
                        log("  Đang xuất driver…");
                        // pnputil writes the exported driver files into stageDir. Both the
                        // published name and the target are quoted so that paths with spaces stay
                        // a single argument.
                        PackageList.Run("pnputil.exe", "/export-driver \"" + package.PublishedName + "\" \"" + stageDir + "\"");
                    }

                    List<string> fileParts;
                    List<string> infNames;
                    string contentUploadId;
                    // The manifest is computed from the staged files, not from the archive. The
                    // same set of relative paths and contents therefore always gives the same
                    // uploadId, and resumed chunks depend on that id.
                    BuildExportManifest(stageDir, out fileParts, out infNames, out contentUploadId);
                    // A package with no files, or with no .inf among them, counts as failed and
                    // nothing is sent to the server.
                    if (fileParts.Count == 0 || infNames.Count == 0)
                    {
                        log("  Không thấy file driver hợp lệ" + (package.IsFromFolder() ? " trong thư mục." : " sau khi xuất."));
                        failed++;
                        continue;
                    }

                    // deviceCount is 0 when neither the published nor the original name is a key
                    // in the WMI map, as with a folder package that is not installed.
                    string infoJson = BuildInfo(package, byInf, out int deviceCount);
                    if (deviceCount == 0)
                    {
                        log(package.IsFromFolder()
                            ? "  Gói từ thư mục — kho sẽ lấy HWID trong file .inf."
                            : "  Không thấy linh kiện đang dùng gói này. Vẫn gửi để lấy mã trong gói.");
                    }
                    else
                    {
                        log("  Kèm " + deviceCount + " linh kiện (Hardware ID / Compatible ID).");
                    }

                    // So manifest: kho đã có cùng bộ file → chỉ đồng bộ HWID, bỏ qua nén.
                    log("  Kiểm tra kho đã có gói chưa…");
                    // The manifest and device info go to the server before any compression; the
                    // reply decides between a HWID-only sync and a full upload.
                    string checkJson = PostCheck(server + "/api/upload-check.php", token,
                        fileParts, infNames, infoJson);
                    // The reply must contain "ok":true exactly as written, with no spaces. Any
                    // other shape, including an empty body, counts as failure.
                    if (checkJson.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        log("  " + MessageOf(checkJson));
                        failed++;
                        continue;
                    }
                    // "exists":true means the server already has this file set. The device data
                    // travelled with the check, so the package is finished here; status "cap-nhat"
                    // counts as updated and anything else as exists.
                    if (checkJson.IndexOf("\"exists\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log("  " + MessageOf(checkJson));
                        hwidOnly++;
                        if (checkJson.IndexOf("\"status\":\"cap-nhat\"", StringComparison.OrdinalIgnoreCase) >= 0) updated++;
                        else exists++;
                        continue;
                    }

                    // Kho chưa có — nén trên máy trạm rồi gửi
                    string zip = Path.Combine(work, baseName + ".7z");
                    // Same-named packages share this archive path, so any earlier archive is
                    // removed before compressing.
                    if (File.Exists(zip)) File.Delete(zip);
                    SevenZipTool.CompressDirectory(stageDir, zip, log);

                    long zipSize = new FileInfo(zip).Length;
                    // The raw size only feeds the ratio log line. Read errors are ignored, and the
                    // line is skipped while either size stays 0.
                    long rawSize = 0;
                    try
                    {
                        foreach (string stagedFile in Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories))
                            rawSize += new FileInfo(stagedFile).Length;
                    }
                    catch { }
                    if (rawSize > 0 && zipSize > 0)
                    {
                        // For example, 10 MB raw packed to 4 MB logs 40, the percentage of the
                        // original size that remains.
                        log("  7z: " + FormatSize(rawSize) + " → " + FormatSize(zipSize)
                            + " (" + Percent(zipSize, rawSize) + "% còn lại)");
                    }

                    // The limit is checked against the compressed size, after compression has
                    // already run.
                    if (zipSize > MaxPackageBytes)
                    {
                        log("  Gói quá lớn (" + FormatSize(zipSize) + ", tối đa " + FormatSize(MaxPackageBytes) + "), bỏ qua.");
                        failed++;
                        continue;
                    }

                    // Gói lớn: gửi từng đoạn (resume). Nhỏ: một lần POST.
                    string response;
                    // A 3.9 MB archive goes in one POST, while anything from 4 MB up is chunked.
                    if (zipSize >= ChunkThreshold)
                    {
                        log("  Gửi theo đoạn (resume) · " + FormatSize(zipSize) + "…");
                        response = PostChunked(server, token, zip, infoJson, contentUploadId, log, stopped);
                        // When stopped fires, PostChunked returns a stop message. This check turns
                        // that into ending the whole batch rather than counting one failure.
                        if (stopped())
                        {
                            log("Đã dừng.");
                            return;
                        }
                    }
                    else
                    {
                        log("  Đang tải lên " + FormatSize(zipSize) + "…");
                        // Post loads the whole archive into memory, which is bounded here by
                        // ChunkThreshold.
                        response = Post(server + "/api/upload.php", token, zip, infoJson);
                    }

                    // A failure from either path is logged and counted. Sending the same files
                    // again reuses the same uploadId, so chunks already on the server can be
                    // resumed.
                    if (response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        log("  " + MessageOf(response));
                        log("  Gửi lại được: đoạn đã lên sẽ tiếp tục; nếu kho đã nhận sẽ bỏ qua zip.");
                        failed++;
                        continue;
                    }

                    log("  " + MessageOf(response));
                    // The final status is read from the reply: "cap-nhat" counts as updated,
                    // "da-co" as already present, and anything else as a new package.
                    if (response.IndexOf("\"status\":\"cap-nhat\"", StringComparison.OrdinalIgnoreCase) >= 0) updated++;
                    else if (response.IndexOf("\"status\":\"da-co\"", StringComparison.OrdinalIgnoreCase) >= 0) exists++;
                    else sent++;
                }
                catch (Exception exception)
                {
                    // This covers pnputil, 7-Zip, I/O and network errors, including a WebException
                    // that PostForm rethrows when there was no response.
                    log("  " + exception.Message);
                    log("  Gửi lại gói này được (resume đoạn / bỏ qua zip nếu kho đã có).");
                    failed++;
                }
            }

            // Cleanup is best effort. Anything left behind is deleted at the start of the next
            // run.
            try { Directory.Delete(work, true); } catch { }
            log("Xong. Gói mới: " + sent + ". Cập nhật HWID: " + updated + ". Đã có sẵn: " + exists
                + " (bỏ qua zip: " + hwidOnly + "). Lỗi: " + failed + ".");
        }

        /// <summary>
        /// Both paths are normalized and trimmed so that Substring(from.Length) yields the relative
        /// part. For example, from "C:\drv" and file "C:\drv\x64\a.sys" the relative part is
        /// "x64\a.sys". Directories are created first, so empty ones are copied as well.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            from = Path.GetFullPath(from).TrimEnd('\\', '/');
            to = Path.GetFullPath(to).TrimEnd('\\', '/');
            if (!Directory.Exists(from)) throw new InvalidOperationException("Không thấy thư mục nguồn.");
            if (!Directory.Exists(to) && !Directory.CreateDirectory(to).Exists)
                throw new InvalidOperationException("Không tạo được thư mục tạm.");

            foreach (string directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            {
                string rel = directory.Substring(from.Length).TrimStart('\\', '/');
                string target = Path.Combine(to, rel);
                if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            }

            // Files are copied with overwrite. Relative paths that are empty or contain ".."
            // anywhere are skipped, so such files never reach the stage folder.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(from.Length).TrimStart('\\', '/');
                if (rel.Length == 0 || rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                string target = Path.Combine(to, rel);
                string parent = Path.GetDirectoryName(target);
                if (!String.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                File.Copy(file, target, true);
            }
        }

        /// <summary>Mã gói cho server (đường dẫn tương đối + sha từng file).</summary>
        private static void BuildExportManifest(string exportDir, out List<string> fileParts,
            out List<string> infNames, out string uploadId)
        {
            // Each file adds "relativePath|sha256hex" with forward slashes, for example
            // "x64/a.sys|" followed by 64 lowercase hex digits. The bare file name of each .inf
            // also goes into infNames, and duplicates are kept.
            fileParts = new List<string>();
            infNames = new List<string>();
            string basePath = exportDir.TrimEnd('\\', '/');
            // The prefix carries a trailing separator so that Substring removes both the folder
            // and the separator. For example, "C:\t\p-src" and "C:\t\p-src\a.inf" give "a.inf".
            string prefix = basePath;
            if (!prefix.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                prefix += Path.DirectorySeparatorChar;

            foreach (string path in Directory.GetFiles(exportDir, "*", SearchOption.AllDirectories))
            {
                string rel = path.Substring(prefix.Length).Replace('\\', '/');
                if (rel.Length == 0 || rel.Contains("../")) continue;
                string sha;
                // Each file is hashed as a stream rather than loaded whole, then rendered as
                // lowercase hex without dashes.
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                    sha = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                fileParts.Add(rel + "|" + sha);
                if (rel.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                    infNames.Add(Path.GetFileName(rel));
            }
            // An ordinal sort makes the order independent of GetFiles enumeration and of culture,
            // which keeps the uploadId stable between runs.
            fileParts.Sort(StringComparer.Ordinal);

            using (SHA256 sha256 = SHA256.Create())
            {
                // uploadId is the SHA-256 of the sorted entries joined by "\n" and encoded in
                // UTF-8. The server keys resume state on it, so any change to a path or file
                // content gives a new id.
                byte[] bytes = Encoding.UTF8.GetBytes(String.Join("\n", fileParts.ToArray()));
                uploadId = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Uses binary units with one decimal and the invariant culture, so the decimal mark is
        /// always a dot. For example, 1536 gives "1.5 KB", 5,242,880 gives "5.0 MB" and 512 gives
        /// "512 byte".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024)
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return bytes + " byte";
        }

        private static string PostCheck(string url, string token, List<string> fileParts,
            List<string> infNames, string infoJson)
        {
            // The JSON is built by hand as {"files":[...],"infNames":[...],"info":...}. infoJson
            // is inserted as it is, since it is already JSON, and null or empty becomes {}.
            StringBuilder files = new StringBuilder();
            files.Append("{\"files\":[");
            for (int i = 0; i < fileParts.Count; i++)
            {
                if (i > 0) files.Append(',');
                files.Append(Js(fileParts[i]));
            }
            files.Append("],\"infNames\":[");
            for (int i = 0; i < infNames.Count; i++)
            {
                if (i > 0) files.Append(',');
                files.Append(Js(infNames[i]));
            }
            files.Append("],\"info\":");
            files.Append(String.IsNullOrEmpty(infoJson) ? "{}" : infoJson);
            files.Append('}');

            var fields = new Dictionary<string, string> { { "manifest", files.ToString() } };
            // Sent as a single form field named manifest with no file part, because fileBytes is
            // null. The timeout is 600,000 ms, or ten minutes.
            return PostForm(url, token, fields, null, 0, 0, "chunk", "chunk.bin", "application/octet-stream", 600000);
        }

        private static string PostChunked(string server, string token, string zipPath,
            string infoJson, string uploadId, Action<string> log, Func<bool> stopped)
        {
            // The probe asks how many bytes the server already holds for this uploadId; sending
            // starts from that offset and ends with the finalize call. Errors come back as JSON
            // strings, so the caller treats them the same way as server replies.
            long total = new FileInfo(zipPath).Length;
            string checkUrl = server + "/api/upload-chunk.php?uploadId=" + uploadId;
            long offset = ProbeChunkReceived(checkUrl, token);
            // A reported offset beyond the file size cannot belong to this archive, so the upload
            // restarts from 0. A failed probe also gives 0.
            if (offset > total) offset = 0;
            if (offset > 0)
                log("  Tiếp tục từ " + FormatSize(offset) + " / " + FormatSize(total)
                    + " (" + Percent(offset, total) + "%)");

            byte[] buffer = new byte[ChunkSize];
            FileStream fs = File.OpenRead(zipPath);
            try
            {
                if (offset > 0) fs.Position = offset;
                while (offset < total)
                {
                    if (stopped()) return "{\"ok\":false,\"message\":\"Đã dừng.\"}";
                    // Reads at most one buffer or the remaining bytes. For example, with total 20
                    // MB and offset 16 MB it reads 4 MB and sets final.
                    int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, total - offset));
                    if (read <= 0) break;
                    // final is derived from the position rather than a chunk count, so it is also
                    // correct after a resume or a server-driven jump.
                    bool final = offset + read >= total;
                    string response = PostChunk(server + "/api/upload-chunk.php", token, uploadId,
                        offset, total, buffer, read, final, null);
                    // The first reply that is not ok is returned unchanged, and the bytes sent
                    // before it stay on the server for a later resume.
                    if (response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0) return response;
                    offset += read;
                    // If the server reports more than has been sent, the offset jumps forward and
                    // the stream is repositioned. A smaller value is ignored, so the client never
                    // moves backward.
                    long serverAt = JsonLong(response, "received", offset);
                    if (serverAt > offset)
                    {
                        offset = serverAt;
                        fs.Position = offset;
                    }
                    log("  Đã gửi " + Percent(offset, total) + "% · " + FormatSize(offset) + "/" + FormatSize(total));
                }
            }
            finally
            {
                fs.Dispose();
            }

            // Reached when Read returned 0 before reaching total, that is, when the file ended
            // early.
            if (offset < total) return "{\"ok\":false,\"message\":\"Không gửi đủ dữ liệu gói.\"}";

            log("  Đã gửi đủ file. Đang giải nén và nhận vào kho (VGA lớn có thể vài phút)…");
            // The server unpacks and ingests the archive during this call, hence the 7,200,000 ms
            // (two hour) timeout.
            return PostFinalize(server + "/api/upload-finalize.php", token, uploadId, infoJson);
        }

        private static string PostFinalize(string url, string token, string uploadId, string infoJson)
        {
            var fields = new Dictionary<string, string>
            {
                { "uploadId", uploadId },
                { "info", infoJson ?? "{}" }
            };
            return PostForm(url, token, fields, null, 0, 0, "chunk", "chunk.bin",
                "application/octet-stream", 7200000);
        }

        /// <summary>
        /// Returns a truncated integer percentage clamped to 0..100, or 0 when total is 0 or less.
        /// For example, 3 of 8 gives 37.
        /// </summary>
        private static int Percent(long value, long total)
        {
            if (total <= 0) return 0;
            long p = value * 100 / total;
            if (p < 0) return 0;
            if (p > 100) return 100;
            return (int)p;
        }

        private static long ProbeChunkReceived(string url, string token)
        {
            try
            {
                // GET on the chunk endpoint with uploadId. The session token goes both in the
                // query and in the X-User-Session header, and any failure, including an error
                // status, yields 0, meaning start over.
                string userToken = ResolveUserSessionToken();
                // The separator depends on whether the URL already has a query string.
                if (userToken.Length >= 16)
                    url += (url.IndexOf('?') >= 0 ? "&" : "?") + "userSession=" + Uri.EscapeDataString(userToken);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 60000;
                ApplyAuthHeaders(request, token);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    // A reply without a readable "received" number gives 0.
                    return JsonLong(json, "received", 0);
                }
            }
            catch
            {
                return 0;
            }
        }

        private static long JsonLong(string json, string key, long fallback)
        {
            // Finds the first "key": case-insensitively, skips spaces and tabs, then reads only
            // digits. For example, {"received": 8388608} gives 8388608, while a quoted, negative
            // or overflowing value returns the fallback.
            string marker = "\"" + key + "\":";
            int i = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return fallback;
            i += marker.Length;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            int start = i;
            while (i < json.Length && char.IsDigit(json[i])) i++;
            if (i > start && long.TryParse(json.Substring(start, i - start),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                return value;
            return fallback;
        }

        private static string PostChunk(string url, string token, string uploadId,
            long offset, long total, byte[] buffer, int length, bool final, string infoJson)
        {
            // The chunk bytes buffer[0..length) go as the file part "chunk", next to uploadId,
            // offset, total and the final flag "1" or "0".
            var fields = new Dictionary<string, string>();
            fields["uploadId"] = uploadId;
            fields["offset"] = offset.ToString(CultureInfo.InvariantCulture);
            fields["total"] = total.ToString(CultureInfo.InvariantCulture);
            fields["final"] = final ? "1" : "0";
            // info is attached only to the final chunk, and only when it is non-empty.
            if (final && !String.IsNullOrEmpty(infoJson)) fields["info"] = infoJson;
            return PostForm(url, token, fields, buffer, 0, length, "chunk", "chunk.bin",
                "application/octet-stream", 600000);
        }

        private static string Safe(string name)
        {
            // Replaces each character that is invalid in a file name with '_'. For example,
            // "a/b:c" becomes "a_b_c".
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return name;
        }

        // -- thông tin driver gửi kèm lên kho --------------------------------------------

        internal static Dictionary<string, List<DeviceInfo>> LoadSignedDrivers()
        {
            // Win32_PnPEntity is read first into a map from PnP device ID to live name, class GUID
            // and ID lists. Then each Win32_PnPSignedDriver row that has an InfName is grouped
            // under that name, preferring the live entry's values when the same instance ID exists
            // there.
            Dictionary<string, LiveDevice> liveByInstance =
                new Dictionary<string, LiveDevice>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher liveSearcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID, Name, HardwareID, CompatibleID, ClassGuid FROM Win32_PnPEntity"))
            using (ManagementObjectCollection liveItems = liveSearcher.Get())
            {
                foreach (ManagementObject item in liveItems)
                {
                    string deviceId = item["PNPDeviceID"] as string;
                    if (String.IsNullOrEmpty(deviceId)) continue;
                    LiveDevice device = new LiveDevice();
                    device.Name = item["Name"] as string ?? "";
                    device.ClassGuid = item["ClassGuid"] as string ?? "";
                    device.HardwareIds = ReadIds(item["HardwareID"]);
                    device.CompatibleIds = ReadIds(item["CompatibleID"]);
                    // Keys are case-insensitive, and a later duplicate device ID replaces the
                    // earlier one.
                    liveByInstance[deviceId] = device;
                }
            }

            Dictionary<string, List<DeviceInfo>> result =
                new Dictionary<string, List<DeviceInfo>>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT InfName, DeviceID, DeviceName, HardWareID, ClassGuid FROM Win32_PnPSignedDriver"))
            using (ManagementObjectCollection items = searcher.Get())
            {
                foreach (ManagementObject item in items)
                {
                    string inf = item["InfName"] as string;
                    if (String.IsNullOrEmpty(inf)) continue;
                    string instanceId = item["DeviceID"] as string ?? "";
                    LiveDevice live = null;
                    // live stays null when the instance ID is empty or has no live entry, and each
                    // field below then falls back to the signed-driver row.
                    if (instanceId.Length > 0) liveByInstance.TryGetValue(instanceId, out live);

                    DeviceInfo info = new DeviceInfo();
                    info.Name = live != null && live.Name.Length > 0 ? live.Name : (item["DeviceName"] as string ?? "");
                    info.InstanceId = instanceId;
                    info.ClassGuid = live != null && live.ClassGuid.Length > 0 ? live.ClassGuid : (item["ClassGuid"] as string ?? "");
                    // MatchId keeps the signed-driver HardWareID value exactly, while HardwareIds
                    // prefers the live list.
                    info.MatchId = item["HardWareID"] as string ?? "";
                    info.HardwareIds = live != null && live.HardwareIds.Length > 0 ? live.HardwareIds : ReadIds(item["HardWareID"]);
                    // Compatible IDs come only from the live entry, so they are empty without one.
                    info.CompatibleIds = live != null ? live.CompatibleIds : new string[0];
                    List<DeviceInfo> list;
                    // One INF can serve many devices, so rows are collected in a list per INF
                    // name.
                    if (!result.TryGetValue(inf, out list))
                    {
                        list = new List<DeviceInfo>();
                        result[inf] = list;
                    }
                    list.Add(info);
                }
            }
            return result;
        }

        private static string[] ReadIds(object raw)
        {
            // WMI returns multi-string properties as string[]. A single string is wrapped and null
            // or empty gives an empty array, so callers never get null.
            string[] multi = raw as string[];
            if (multi != null) return multi;
            string single = raw as string;
            if (single != null && single.Length > 0) return new[] { single };
            return new string[0];
        }

        private static string BuildInfo(DriverPackage package, Dictionary<string, List<DeviceInfo>> byInf, out int deviceCount)
        {
            // Devices are gathered under both the published and the original name. The shared seen
            // map makes a device found under both names appear once.
            List<DeviceInfo> devices = new List<DeviceInfo>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            AddDevices(devices, seen, byInf, package.PublishedName);
            AddDevices(devices, seen, byInf, package.OriginalName);
            deviceCount = devices.Count;

            string osName = "", osBuild = "", osArch = "";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection items = searcher.Get())
                {
                    // Only the first Win32_OperatingSystem row is used. If the query fails, all
                    // three values stay empty.
                    foreach (ManagementObject item in items)
                    {
                        osName = item["Caption"] as string ?? "";
                        osBuild = item["BuildNumber"] as string ?? "";
                        string arch = item["OSArchitecture"] as string ?? "";
                        // ARM is tested first because ARM strings can also contain "64". "64-bit"
                        // maps to amd64, and anything without ARM or 64 maps to x86.
                        if (arch.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) >= 0) osArch = "arm64";
                        else if (arch.IndexOf("64", StringComparison.OrdinalIgnoreCase) >= 0) osArch = "amd64";
                        else osArch = "x86";
                        break;
                    }
                }
            }
            catch { }

            // The JSON is built by hand with Js escaping, and every key is always present even
            // when its value is empty.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"computerName\":").Append(Js(Environment.MachineName));
            sb.Append(",\"osName\":").Append(Js(osName));
            sb.Append(",\"osBuild\":").Append(Js(osBuild));
            sb.Append(",\"osArch\":").Append(Js(osArch));
            sb.Append(",\"originalName\":").Append(Js(package.OriginalName));
            sb.Append(",\"publishedName\":").Append(Js(package.PublishedName));
            sb.Append(",\"signer\":").Append(Js(package.Signer));
            sb.Append(",\"provider\":").Append(Js(package.Provider));
            sb.Append(",\"className\":").Append(Js(package.ClassName));
            sb.Append(",\"classGuid\":").Append(Js(package.ClassGuid));
            sb.Append(",\"driverVersion\":").Append(Js(package.DriverVersion));
            sb.Append(",\"devices\":[");
            for (int i = 0; i < devices.Count; i++)
            {
                if (i > 0) sb.Append(',');
                DeviceInfo device = devices[i];
                sb.Append("{\"name\":").Append(Js(device.Name));
                sb.Append(",\"instanceId\":").Append(Js(device.InstanceId));
                sb.Append(",\"classGuid\":").Append(Js(device.ClassGuid));
                sb.Append(",\"matchId\":").Append(Js(device.MatchId));
                sb.Append(",\"hardwareIds\":").Append(JsList(device.HardwareIds));
                sb.Append(",\"compatibleIds\":").Append(JsList(device.CompatibleIds));
                sb.Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Thêm thiết bị dùng driver này (bỏ dòng trùng instanceId → tên+hwid).
        private static void AddDevices(List<DeviceInfo> devices, Dictionary<string, bool> seen,
            Dictionary<string, List<DeviceInfo>> byInf, string inf)
        {
            // A null or empty name, or a name missing from the map, adds nothing.
            if (String.IsNullOrEmpty(inf)) return;
            List<DeviceInfo> list;
            if (!byInf.TryGetValue(inf, out list)) return;
            foreach (DeviceInfo device in list)
            {
                // Devices are deduplicated by instance ID, or by name plus "|" plus MatchId when
                // there is none.
                string key = device.InstanceId.Length > 0 ? device.InstanceId : (device.Name + "|" + device.MatchId);
                if (seen.ContainsKey(key)) continue;
                seen[key] = true;
                devices.Add(device);
            }
        }

        private static string JsList(string[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            // A null array serializes as [].
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Js(values[i]));
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        // -- JSON / multipart -----------------------------------------------------------

        private static string Js(string value)
        {
            // Only backslash, double quote, CR and LF are escaped; all other characters, tabs
            // included, pass through. For example, C:\a"b becomes "C:\\a\"b", and null becomes "".
            if (value == null) value = "";
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char ch in value)
            {
                if (ch == '\\' || ch == '"') sb.Append('\\').Append(ch);
                else if (ch == '\r') sb.Append("\\r");
                else if (ch == '\n') sb.Append("\\n");
                else sb.Append(ch);
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static string Post(string url, string token, string zipPath, string infoJson)
        {
            // The whole archive is read into memory. The part name and content type follow the
            // extension: .7z here, with a zip fallback for other paths.
            byte[] bytes = File.ReadAllBytes(zipPath);
            string fileName = Path.GetExtension(zipPath).Equals(".7z", StringComparison.OrdinalIgnoreCase)
                ? "driver.7z"
                : "driver.zip";
            string ct = fileName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                ? "application/x-7z-compressed"
                : "application/zip";
            return PostForm(
                url,
                token,
                new Dictionary<string, string> { { "info", infoJson ?? "{}" } },
                bytes,
                0,
                bytes.Length,
                "package",
                fileName,
                ct,
                600000);
        }

        // Gửi mã máy (X-Token) và mã phiên người dùng (X-User-Session) nếu có.
        private static void ApplyAuthHeaders(HttpWebRequest request, string token)
        {
            // X-Token is set only for a non-empty token. X-User-Session is set only when a token
            // of at least 16 characters is resolved.
            if (!String.IsNullOrEmpty(token))
                request.Headers["X-Token"] = token;
            string userToken = ResolveUserSessionToken();
            if (userToken.Length >= 16) request.Headers["X-User-Session"] = userToken;
        }

        private static string ResolveUserSessionToken()
        {
            // Tries three sources in order: the in-memory UserAuth.Current, the "userToken" entry
            // of user-session.json, then the fourth line of user-session.txt. A candidate counts
            // only if it is at least 16 characters after trimming and does not start with
            // "local-guest-".
            try
            {
                if (UserAuth.Current != null)
                {
                    string fromMemory = (UserAuth.Current.SessionToken ?? "").Trim();
                    if (fromMemory.Length >= 16
                        && !fromMemory.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase))
                        return fromMemory;
                }
            }
            catch { /* fall through to disk */ }

            // Disk errors are swallowed, so the result is "" when nothing qualifies. The files are
            // read again on every call, and each POST calls this twice.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver");
                string jsonPath = Path.Combine(dir, "user-session.json");
                if (File.Exists(jsonPath))
                {
                    var ser = new JavaScriptSerializer();
                    var doc = ser.DeserializeObject(File.ReadAllText(jsonPath)) as Dictionary<string, object>;
                    if (doc != null && doc.ContainsKey("userToken") && doc["userToken"] != null)
                    {
                        string fromJson = doc["userToken"].ToString().Trim();
                        if (fromJson.Length >= 16
                            && !fromJson.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase))
                            return fromJson;
                    }
                }

                string txtPath = Path.Combine(dir, "user-session.txt");
                if (File.Exists(txtPath))
                {
                    var lines = File.ReadAllLines(txtPath);
                    // The session token is expected on the fourth line, index 3.
                    if (lines.Length >= 4)
                    {
                        string fromTxt = lines[3].Trim();
                        if (fromTxt.Length >= 16
                            && !fromTxt.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase))
                            return fromTxt;
                    }
                }
            }
            catch { /* disk optional */ }

            return "";
        }

        private static string PostForm(
            string url,
            string token,
            Dictionary<string, string> fields,
            byte[] fileBytes,
            int fileOffset,
            int fileLength,
            string fileField = "chunk",
            string fileName = "chunk.bin",
            string fileContentType = "application/octet-stream",
            int timeoutMs = 600000)
        {
            // The boundary is built from UTC ticks in hex, so each request gets its own boundary.
            string boundary = "----KhoDriver" + DateTime.UtcNow.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Timeout = timeoutMs;
            // ReadWriteTimeout also limits how long writing the body and reading the reply can
            // take, not only the connection.
            request.ReadWriteTimeout = timeoutMs;
            ApplyAuthHeaders(request, token);

            // Caller fields are copied into a case-insensitive map, with null values turned into
            // empty strings, so a caller-supplied userSession is not sent twice.
            Dictionary<string, string> formFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (fields != null)
            {
                foreach (KeyValuePair<string, string> pair in fields)
                    formFields[pair.Key] = pair.Value ?? "";
            }
            string userToken = ResolveUserSessionToken();
            if (userToken.Length >= 16 && !formFields.ContainsKey("userSession"))
                formFields["userSession"] = userToken;

            using (Stream body = request.GetRequestStream())
            {
                WriteText(body, "--" + boundary + "\r\n");
                // The token is always sent as the first form part, null as empty, in addition to
                // the X-Token header.
                WriteText(body, "Content-Disposition: form-data; name=\"token\"\r\n\r\n");
                WriteText(body, token ?? "");
                WriteText(body, "\r\n");

                foreach (KeyValuePair<string, string> pair in formFields)
                {
                    WriteText(body, "--" + boundary + "\r\n");
                    WriteText(body, "Content-Disposition: form-data; name=\"" + pair.Key + "\"\r\n\r\n");
                    WriteText(body, pair.Value ?? "");
                    WriteText(body, "\r\n");
                }

                // The file part is left out when there are no bytes, as for the manifest check and
                // finalize.
                if (fileBytes != null && fileLength > 0)
                {
                    WriteText(body, "--" + boundary + "\r\n");
                    WriteText(body, "Content-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\n");
                    WriteText(body, "Content-Type: " + fileContentType + "\r\n\r\n");
                    body.Write(fileBytes, fileOffset, fileLength);
                    WriteText(body, "\r\n");
                }

                // The closing boundary ends with "--", as multipart requires.
                WriteText(body, "--" + boundary + "--\r\n");
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException exception)
            {
                // An HTTP error status that has a body returns that body, so the server's JSON
                // message reaches MessageOf. A timeout or a dropped connection has no response and
                // is rethrown.
                WebResponse response = exception.Response;
                if (response == null) throw;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        private static void WriteText(Stream stream, string text)
        {
            // Encoded as UTF-8 without a byte order mark.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Đọc thông điệp từ phản hồi JSON
        private static string MessageOf(string json)
        {
            // An empty reply gives the timeout message, which suggests resending.
            if (String.IsNullOrEmpty(json))
                return "Máy chủ không trả lời (timeout/cắt kết nối). Hãy gửi lại — đoạn đã lên sẽ tiếp tục.";

            const string marker = "\"message\":\"";
            // The search is exact and ordinal, with no space after the colon. Without a match, up
            // to 180 characters of the raw body are shown on one line.
            int start = json.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0)
            {
                string raw = json.Trim();
                if (raw.Length > 180) raw = raw.Substring(0, 180) + "…";
                raw = raw.Replace('\r', ' ').Replace('\n', ' ');
                return "Máy chủ từ chối gói này. Phản hồi: " + raw;
            }
            start += marker.Length;
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < json.Length; i++)
            {
                char ch = json[i];
                if (ch == '"') break;
                // Reads up to the first unescaped quote. \n and \r are decoded, and any other
                // escape keeps just the following character, so "Da \"ok\"" becomes Da "ok".
                if (ch == '\\' && i + 1 < json.Length)
                {
                    char nextCh = json[++i];
                    if (nextCh == 'n') sb.Append('\n');
                    else if (nextCh == 'r') sb.Append('\r');
                    else sb.Append(nextCh);
                }
                else sb.Append(ch);
            }
            // An empty message falls back to the generic rejection text.
            return sb.Length == 0 ? "Máy chủ từ chối gói này." : sb.ToString();
        }
    }
}
