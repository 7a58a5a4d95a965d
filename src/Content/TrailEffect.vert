// TrailEffect vertex shader: the trail strip through World, View and Projection.
// vs_uniforms_vec4 holds World (0-3), View (4-7) and Projection (8-11), one column a register.
uniform vec4 vs_uniforms_vec4[12];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
varying vec4 vTexCoord0;

void main()
{
	mat4 world = mat4(vs_uniforms_vec4[0], vs_uniforms_vec4[1], vs_uniforms_vec4[2], vs_uniforms_vec4[3]);
	mat4 view = mat4(vs_uniforms_vec4[4], vs_uniforms_vec4[5], vs_uniforms_vec4[6], vs_uniforms_vec4[7]);
	mat4 projection = mat4(vs_uniforms_vec4[8], vs_uniforms_vec4[9], vs_uniforms_vec4[10], vs_uniforms_vec4[11]);
	gl_Position = ((vs_v0 * world) * view) * projection;
	vTexCoord0 = vs_v1;
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
