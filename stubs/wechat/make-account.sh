#!/usr/bin/env bash
# Stand-in for WeChat's data as the program reads it. Makes ~/xwechat_files/<name>/ with
# business/emoticon/Persist holding the sample stickers encrypted as WeChat 4 keeps them
# (AES-128-CBC, key = iv = Wx.EmojiKey), db_storage/session/session.db, and one sticker under
# another key whose plain copy sits in the account's cache/…/emoticon/.
# Usage: make-account.sh [name] [--empty]   (--empty: an account whose Persist is empty)
set -e
samples=$(cd "$(dirname "$0")/../samples" && pwd)
name=${1:-wxid_sample}
root="$HOME/xwechat_files/$name"
persist="$root/business/emoticon/Persist"
mkdir -p "$persist" "$root/db_storage/session"
touch "$root/db_storage/session/session.db"
[ "$2" = --empty ] && exit 0
key=00000000000000000000000000000000
age=0
for file in anim.gif still.png photo.jpg pic.webp sample.wxgf; do
    id=$(md5sum "$samples/$file" | cut -c1-32)
    openssl enc -aes-128-cbc -K $key -iv $key -in "$samples/$file" -out "$persist/$id"
    touch -d "-$age minutes" "$persist/$id"
    age=$((age + 7))
done
# 另一把密钥加密的一个：Persist 里解不开，账号缓存里有明文副本
other=0f1e2d3c4b5a69788796a5b4c3d2e1f0
id=$(md5sum "$samples/other.png" | cut -c1-32)
openssl enc -aes-128-cbc -K $other -iv $other -in "$samples/other.png" -out "$persist/$id"
touch -d "-60 minutes" "$persist/$id"
mkdir -p "$root/cache/2026-12/emoticon"
cp "$samples/other.png" "$root/cache/2026-12/emoticon/$id.png"
