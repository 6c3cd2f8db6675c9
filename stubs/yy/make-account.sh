#!/usr/bin/env bash
# Stand-in for a signed-in YY: the account folder YY keeps under ~/.config/duowan/yy/<uid>/,
# with CustomFace/ where imported stickers land.
# Usage: make-account.sh [uid]
mkdir -p "$HOME/.config/duowan/yy/${1:-20261215}/CustomFace"
