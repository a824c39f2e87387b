#!/usr/bin/env bash
# Stand-in media: makes the test clips the stand-in server (Program.cs) serves in place of real
# channels, with Debian's ffmpeg. A few seconds of test picture and tone: an HLS master playlist
# with two qualities (each with its own tone, so two audio tracks), a DASH clip and its copy that
# announces a ClearKey key id, and a logo. Nothing here is committed; run it when media/ is missing.
set -euo pipefail
cd "$(dirname "$0")"
out=media.tmp
rm -rf "$out" && mkdir -p "$out/hls" "$out/dash"

ffmpeg -hide_banner -loglevel error -y \
  -f lavfi -i "testsrc2=size=640x360:rate=25:duration=20" \
  -f lavfi -i "sine=frequency=440:duration=20" -f lavfi -i "sine=frequency=880:duration=20" \
  -filter_complex "[0:v]split=2[a][b];[b]scale=320:180[small]" \
  -map "[a]" -map "[small]" -map 1:a -map 2:a \
  -c:v libx264 -preset ultrafast -g 25 -c:a aac -b:a 64k \
  -b:v:0 800k -b:v:1 300k \
  -f hls -hls_time 2 -hls_playlist_type vod -hls_segment_filename "$out/hls/v%v/seg_%03d.ts" \
  -master_pl_name master.m3u8 -var_stream_map "v:0,a:0 v:1,a:1" "$out/hls/v%v/index.m3u8"

# The same playlist with its first segment as an absolute address on the guarded route, which
# only answers with the right Referer; {base} is the stand-in's own address, filled in as served.
awk 'BEGIN{done=0} /^seg_/ && !done {print "{base}/guarded/hls/v0/" $0; done=1; next} {print}' \
  "$out/hls/v0/index.m3u8" > "$out/hls/v0/mixed.m3u8"

ffmpeg -hide_banner -loglevel error -y -f lavfi -i "testsrc2=size=320x180:rate=25:duration=4" \
  -c:v libx264 -preset ultrafast -g 25 -f dash -seg_duration 2 "$out/dash/manifest.mpd"
sed 's#<AdaptationSet #<AdaptationSet xmlns:cenc="urn:mpeg:cenc:2013" #; s#\(<AdaptationSet[^>]*>\)#\1<ContentProtection schemeIdUri="urn:mpeg:dash:mp4protection:2011" value="cenc" cenc:default_KID="9a04f079-9840-4286-ab92-e65be0885f95"/>#' \
  "$out/dash/manifest.mpd" > "$out/dash/drm.mpd"

ffmpeg -hide_banner -loglevel error -y -f lavfi -i "color=c=orange:size=64x64" -frames:v 1 "$out/logo.png"

rm -rf media && mv "$out" media
